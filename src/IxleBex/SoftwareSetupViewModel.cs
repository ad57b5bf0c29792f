/*
 * Page view model for software settings whose one action is a command that runs an update check on
 * a thread-pool task. WorkingProgress is 0 while the check runs and 100 otherwise, so bound views
 * can show that work is in progress. The check is handed to the shared SoftwareUpdateVm taken from
 * ViewModelLocator, which is made visible before CheckUpdate is called.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using System.Threading.Tasks;
using System.Windows.Input;

namespace IxleBex
{
    class SoftwareSetupViewModel : ViewModelBase, IPageViewModel
    {
        private bool _isActive = false;
        private bool _isMaximized = false;
        private ICommand _checkUpdateCommand = null;
        /// <summary>
        /// 100 means idle, and the command sets it to 0 for the length of one check.
        /// </summary>
        private int _workingProgress = 100;

        #region IPageViewModel

        public string Name { get { return "Software Setup"; } }

        public string Description { get { return "Configure software settings"; } }

        public string Avatar { get { return @"..\Images\SoftwareSetup\software_setup.png"; } }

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
        #endregion

        public int WorkingProgress
        {
            get { return _workingProgress; }
            set { Set(ref _workingProgress, value); }
        }

        public ICommand CheckUpdateCommand
        {
            get
            {
                // The command is built on first access and cached, so every binding gets the same
                // instance.
                if (_checkUpdateCommand == null)
                {
                    _checkUpdateCommand = new RelayCommand(
                        () =>
                        {
                            // The work runs off the calling thread so CheckUpdate does not block
                            // it. CanExecute returns true whatever WorkingProgress holds.
                            Task.Run(() =>
                            {
                                WorkingProgress = 0;

                                var softwareUpdateVm = ViewModelLocator.Instance.SoftwareUpdateVm;
                                softwareUpdateVm.Visible = true;
                                softwareUpdateVm.CheckUpdate(false);

                                WorkingProgress = 100;
                            });
                        },
                        () => true
                    );
                }

                return _checkUpdateCommand;
            }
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
