/*
 * Placeholder device entry that fills the IZalteroDev slot for admin tools: a fixed name and
 * avatar, an empty ID, never dirty, and always reported as already checked.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace IxleBex
{
    class NullDev : GalaSoft.MvvmLight.ViewModelBase, IZalteroDev, INotifyPropertyChanged
    {
        public string DevName => "Admin Tools";

        /// <summary>
        /// Get unique device ID (same as serial number)
        /// </summary>
        public string DeviceId => string.Empty;

        public string Avatar => @"..\Images\MainWindowView\admin_tools.png";

        public bool IsVisible => true;

        public bool IsDirty => false;

        public bool IsFirstCheckDone => true;

        public List<Notice> NoticeList { get; set; }
    }
}
