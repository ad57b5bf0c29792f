using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using GalaSoft.MvvmLight;

namespace IxleBex
{
    /// <summary>
    /// The program's persisted settings. Each one is saved to settings.xml in the data folder as
    /// soon as it is set.
    /// </summary>
    class AppSetting : ObservableObject
    {
        public static AppSetting Instance { get; } = new AppSetting();

        private readonly object _sync = new object();
        private readonly string _filePath = Path.Combine(FolderLocator.AppDataDir, "settings.xml");
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        private AppSetting()
        {
            try
            {
                if (File.Exists(_filePath))
                    _values = XElement.Load(_filePath).Elements().ToDictionary(e => e.Name.LocalName, e => e.Value);
            }
            catch (System.Exception e)
            {
                Logger.Error(e, "Failed to read the settings, defaults are used", true);
            }
        }

        /// <summary>
        /// Version of the program that ran last, to tell a new installation.
        /// </summary>
        public string AppVersion { get => Get("0.0.0.0"); set => Put(value); }

        /// <summary>
        /// Cloud software version that the user chose to skip.
        /// </summary>
        public string OtaSkippedVersion { get => Get("0.0.0.0"); set => Put(value); }

        /// <summary>
        /// Set when the program ended on an unhandled exception, so the next start offers a report.
        /// </summary>
        public bool ExceptionUnhandled { get => GetBool(false); set => PutBool(value); }

        public bool DevConnNotification { get => GetBool(true); set => PutBool(value); }
        public bool DevDirtyNotification { get => GetBool(true); set => PutBool(value); }
        public bool DevFirmwareNotification { get => GetBool(true); set => PutBool(value); }
        public bool FocusOnConnected { get => GetBool(true); set => PutBool(value); }
        public bool SoftwareAutoUpdateEnabled { get => GetBool(true); set => PutBool(value); }

        /// <summary>
        /// Address of the cloud's API (GitHub's contents API by default).
        /// </summary>
        public string CloudApiAddress { get => Get("https://api.github.com/"); set => Put(value); }

        /// <summary>
        /// Access tokens for the firmware and the software repositories; empty sends no token.
        /// </summary>
        public string DorroTorToken { get => Get(string.Empty); set => Put(value); }
        public string LansalioMotorsportsToken { get => Get(string.Empty); set => Put(value); }

        private bool GetBool(bool defaultValue, [CallerMemberName] string name = null)
            => bool.TryParse(Get(defaultValue.ToString(), name), out var value) ? value : defaultValue;

        private void PutBool(bool value, [CallerMemberName] string name = null) => Put(value.ToString(), name);

        private string Get(string defaultValue, [CallerMemberName] string name = null)
        {
            lock (_sync)
                return _values.TryGetValue(name, out var value) ? value : defaultValue;
        }

        private void Put(string value, [CallerMemberName] string name = null)
        {
            lock (_sync)
            {
                _values[name] = value ?? string.Empty;
                try
                {
                    new XElement("Settings", _values.Select(kv => new XElement(kv.Key, kv.Value))).Save(_filePath);
                }
                catch (System.Exception e)
                {
                    Logger.Error(e, "Failed to save the settings", true);
                }
            }
            RaisePropertyChanged(name);
        }
    }
}
