/*
 * Page view model for the device scan screen that holds only page metadata and the active and
 * maximized flags. Start ignores the device it is given, and Start and Stop only write a debug log
 * line.
 */
using GalaSoft.MvvmLight;

namespace IxleBex
{
    class ScanningViewModel : ViewModelBase, IPageViewModel
    {
        private bool _isActive = false;
        private bool _isMaximized = false;

        public string Name { get { return "Device scanning"; } }

        public string Description { get { return "Scan for connected ZALRONIX devices"; } }

        /// <summary>
        /// This page returns no avatar image, while the other pages return a relative image path.
        /// </summary>
        public string Avatar { get { return null; } }

        public bool ValidOnDisconnected { get { return true; } }

        public bool IsVisible { get { return true; } }

        public bool IsActive
        {
            get { return _isActive; }
            set { Set(ref _isActive, value); }
        }

        public bool IsMaximized
        {
            get { return _isMaximized; }
            set { Set(ref _isMaximized, value); }
        }

        public void Start(IZalteroDev device)
        {
            Logger.Debug("Start " + Name + " screen");
        }

        public void Stop()
        {
            Logger.Debug("Stop " + Name + " screen");
        }
    }
}
