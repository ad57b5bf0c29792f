/*
 * Gives the program one shared instance of each view model through the static Instance, and the
 * private constructor keeps any other locator from being made. Each property reads a Lazy, so its
 * view model is built on the first read and that same object is returned after that. The Lazy
 * default mode lets only one thread run the factory even when several threads ask at once. No view
 * model exists until something asks for it, so a view model's constructor work runs at its first
 * use, not at startup.
 */
using System;

namespace IxleBex
{
    /// <summary>
    /// One instance of each view model, made when first asked for; safe across threads.
    /// </summary>
    class ViewModelLocator
    {
        public static ViewModelLocator Instance { get; } = new ViewModelLocator();

        /// <summary>
        /// Each factory only calls a parameterless constructor. If that constructor throws, the
        /// Lazy default mode keeps the exception, so every later read of the same property throws
        /// it again rather than retrying.
        /// </summary>
        private readonly Lazy<MainWindowViewModel> _mainWindowVm = new Lazy<MainWindowViewModel>(() => new MainWindowViewModel());
        private readonly Lazy<NoticeViewModel> _noticeVm = new Lazy<NoticeViewModel>(() => new NoticeViewModel());
        private readonly Lazy<ScanningViewModel> _scanningVm = new Lazy<ScanningViewModel>(() => new ScanningViewModel());
        private readonly Lazy<SoftwareSetupViewModel> _softwareSetupVm = new Lazy<SoftwareSetupViewModel>(() => new SoftwareSetupViewModel());
        private readonly Lazy<SoftwareUpdateViewModel> _softwareUpdateVm = new Lazy<SoftwareUpdateViewModel>(() => new SoftwareUpdateViewModel());
        private readonly Lazy<ZalronixDeviceInfoViewModel> _zalronixDeviceInfoVm = new Lazy<ZalronixDeviceInfoViewModel>(() => new ZalronixDeviceInfoViewModel());
        private readonly Lazy<Zalronix500DeviceSetupViewModel> _zalronix500DeviceSetupVm = new Lazy<Zalronix500DeviceSetupViewModel>(() => new Zalronix500DeviceSetupViewModel());
        private readonly Lazy<ZalronixFirmwareUpdateViewModel> _zalronixFirmwareUpdateVm = new Lazy<ZalronixFirmwareUpdateViewModel>(() => new ZalronixFirmwareUpdateViewModel());
        private readonly Lazy<DeviceEnumerationViewModel> _deviceEnumerationVm = new Lazy<DeviceEnumerationViewModel>(() => new DeviceEnumerationViewModel());

        private ViewModelLocator() { }

        public MainWindowViewModel MainWindowVm => _mainWindowVm.Value;
        public NoticeViewModel NoticeVm => _noticeVm.Value;
        public ScanningViewModel ScanningVm => _scanningVm.Value;
        public SoftwareSetupViewModel SoftwareSetupVm => _softwareSetupVm.Value;
        public SoftwareUpdateViewModel SoftwareUpdateVm => _softwareUpdateVm.Value;
        public ZalronixDeviceInfoViewModel ZalronixDeviceInfoVm => _zalronixDeviceInfoVm.Value;
        public Zalronix500DeviceSetupViewModel Zalronix500DeviceSetupVm => _zalronix500DeviceSetupVm.Value;
        public ZalronixFirmwareUpdateViewModel ZalronixFirmwareUpdateVm => _zalronixFirmwareUpdateVm.Value;
        public DeviceEnumerationViewModel DeviceEnumerationVm => _deviceEnumerationVm.Value;
    }
}
