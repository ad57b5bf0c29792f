/*
 * Drives an update panel: it compares the running program's file version with a version read from
 * a source file in a GitHub repository and, on request, downloads and runs the matching installer.
 * CheckUpdate runs on a background task at start-up when auto update is enabled, and again from
 * the retry command. It fills Info, Error and UpdateAvailable and moves WorkingProgress from 0 to
 * 100, where 100 means idle. After a successful check, DownloadInstallCommand starts
 * DownloadInstallUpdate, which saves the installer under common application data, starts it
 * elevated and shuts the application down.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Threading;

namespace IxleBex
{
    class SoftwareUpdateViewModel : ViewModelBase
    {
        private const string _appName = "ZALRONIX Device Manager";
        private readonly string _downloadDir = "Lansalio Motorsports\\ZALRONIX Device Manager\\Downloads";
        /// <summary>
        /// {0} is filled with _cloudVersion so that the installer of the checked version is
        /// fetched.
        /// </summary>
        private const string _installerUrl = "https://raw.githubusercontent.com/LansalioMotorsports/CanProgrammer/master/InnoSetup%20Installer/IxleBex_Setup_v{0}.exe";

        private Version _cloudVersion;
        /// <summary>
        /// One-shot once the constructor sets AutoReset to false: Elapsed hides the panel 5 s after
        /// the last Start, on a timer thread.
        /// </summary>
        private readonly Timer _autoHideTimer = new Timer(5000);

        public bool Visible { get => _visible; set { Set(ref _visible, value); } }
        private bool _visible;

        public string Info { get => _info; set { Set(ref _info, value); } }
        private string _info;

        /// <summary>
        /// Setting a non-empty message also shows the panel; clearing it leaves Visible as it is.
        /// </summary>
        public string Error { get => _error; set { if (Set(ref _error, value) && !string.IsNullOrEmpty(_error)) Visible = true; } }
        private string _error;

        public bool UpdateAvailable { get => _updateAvailable; set { Set(ref _updateAvailable, value); } }
        private bool _updateAvailable;

        /// <summary>
        /// Values below 100 mark work in progress, and DownloadInstallCommand does nothing until
        /// the value is back at 100.
        /// </summary>
        public int WorkingProgress { get => _workingProgress; set { Set(ref _workingProgress, value); } }
        private int _workingProgress = 100; // init to 100 to hide initially

        public ICommand DownloadInstallCommand { get; private set; }
        public ICommand RetryUpdateCommand { get; private set; }
        public ICommand SkipVersionCommand { get; private set; }
        public ICommand HideUpdateCommand { get; private set; }

        public SoftwareUpdateViewModel()
        {
            // The designer gets sample values only; no folder, timer or network work runs.
            if (IsInDesignMode)
            {
                Visible = true;
                Info = "Checking for update";
                Error = null;
                UpdateAvailable = true;
                WorkingProgress = 25;
                return;
            }
            // The relative folder is placed under the common application data folder;
            // CreateDirectory also creates missing parent folders.
            _downloadDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), _downloadDir);
            if (!Directory.Exists(_downloadDir))
            {
                Directory.CreateDirectory(_downloadDir);
            }
            _autoHideTimer.AutoReset = false;
            _autoHideTimer.Elapsed += (_,e) =>
            {
                Visible = false;
            };

            // init commands
            DownloadInstallCommand = new RelayCommand(() =>
            {
                // All three hold only after CheckUpdate has found a newer, not skipped version and
                // finished, so a second click during a download does nothing.
                if (_cloudVersion != null && UpdateAvailable && WorkingProgress == 100)
                {
                    Task.Run(() => DownloadInstallUpdate());
                }
            });
            RetryUpdateCommand = new RelayCommand(() =>
            {
                // Passes false, so a manual retry offers even a version the user chose to skip.
                Task.Run(() => CheckUpdate(false));
            });
            SkipVersionCommand = new RelayCommand(() =>
            {
                if (_cloudVersion != null)
                {
                    // Stored as text and compared by CheckUpdate on later automatic checks.
                    AppSetting.Instance.OtaSkippedVersion = _cloudVersion.ToString();
                    Visible = false;
                }
            });
            HideUpdateCommand = new RelayCommand(() =>
            {
                Visible = false;
            });

            // check update on start
            Task.Run(() =>
            {
                if (AppSetting.Instance.SoftwareAutoUpdateEnabled)
                {
                    System.Threading.Thread.Sleep(1000); // wait until UI is rendered
                    // Passing true honours the skipped version; the panel starts hidden, so a
                    // failed or up-to-date check here is only logged.
                    CheckUpdate(true);
                }
            });
        }

        public void CheckUpdate(bool versionSkipped)
        {
            Error = null;
            UpdateAvailable = false;
            WorkingProgress = 0;
            _cloudVersion = null;
            Info = "Checking for software update...";
            Logger.Debug("Checking cloud software version by reading AssemblyInfo.cs file on cloud...", true);
            WorkingProgress = 0;

            try
            {
                var github = new GitHubHelper(GitHubHelper.LansalioMotorsportsPat);
                byte[] assemblyInfo = github.GetRawContent("LansalioMotorsports", "CanProgrammer", "master", "ZALRONIX Device Manager/Properties/AssemblyInfo.cs");
                var content = Encoding.Default.GetString(assemblyInfo);
                const string versionKeyword = "AssemblyVersion";
                // Takes the text after the last AssemblyVersion keyword, cuts it at the last ']'
                // and trims spaces, parentheses, quotes, dots and asterisks. Example: ("1.2.3.*")]
                // becomes 1.2.3.
                var versionMatch = content.Substring(content.LastIndexOf(versionKeyword, StringComparison.InvariantCulture) + versionKeyword.Length);
                var versionResult = versionMatch.Remove(versionMatch.LastIndexOf("]", StringComparison.InvariantCulture)).Trim(' ', '(', ')', '"', '.', '*');
                // Text that is not a version throws, and the catch below reports it.
                _cloudVersion = new Version(versionResult);

                // The local side is the file version of the executing assembly, so the cloud
                // AssemblyVersion is compared with FileVersion.
                var localVersion = new Version(FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion);
                if (_cloudVersion <= localVersion)
                {
                    Info = $"{_appName} is already at the latest version (cloud version: v{_cloudVersion})";
                    Logger.Info(Info, true);
                    if (Visible)
                    {
                        // The panel is hidden again 5 s later only if it is showing, as after a
                        // retry; Stop then Start restarts the countdown.
                        _autoHideTimer.Stop();
                        _autoHideTimer.Start();
                    }
                }
                else
                {
                    Logger.Info($"Found newer software version: v{_cloudVersion}", true);

                    // Only an automatic check honours the skip, and only for exactly that version;
                    // any later, newer version is offered again.
                    if (versionSkipped && _cloudVersion == new Version(AppSetting.Instance.OtaSkippedVersion))
                    {
                        Info = $"{_appName} v{_cloudVersion} is ignored";
                        Logger.Info(Info, true);
                    }
                    else
                    {
                        Visible = true;
                        UpdateAvailable = true;
                        Info = $"{_appName} v{_cloudVersion} is available. Do you want to install it?";
                    }
                }

            }
            catch (Exception e)
            {
                // Errors appear only if the panel is already visible, so a failed start-up check
                // shows nothing and is only logged.
                if (Visible)
                {
                    Error = e.Message;
                }
                Logger.Error(e, "Failed to get version information of the latest software on cloud", true);
            }
            // Reached after success and after a caught failure alike, returning the panel to idle
            // so the install command can run when UpdateAvailable is set.
            WorkingProgress = 100;
        }

        public async Task DownloadInstallUpdate()
        {
            Visible = true;
            Error = null;
            UpdateAvailable = false;
            WorkingProgress = 0;

            // download file
            string installerPath = Path.Combine(_downloadDir, "ZALRONIX Device Manager Installer.exe");
            try
            {
                Info = "Connecting to cloud";
                Logger.Info(Info, true);
                // Requests the installer named after the checked version and sends a stored token
                // in the Authorization header.
                var request = (HttpWebRequest)WebRequest.Create(string.Format(_installerUrl, _cloudVersion));
                request.Headers.Add(HttpRequestHeader.Authorization, "token " + GitHubHelper.LansalioMotorsportsPat);
                using (var response = request.GetResponse())
                {
                    Stream downloadStream = response.GetResponseStream();
                    var totalLen = response.ContentLength;
                    int bytesDone = 0;
                    Info = $"Downloading {_appName} v{_cloudVersion}";
                    // FileMode.Create overwrites an installer left from an earlier download.
                    using (FileStream fs = new FileStream(installerPath, FileMode.Create, FileAccess.Write))
                    {
                        byte[] buf = new byte[4096];
                        int bytesRead = await downloadStream.ReadAsync(buf, 0, buf.Length);
                        while (bytesRead > 0)
                        {
                            fs.Write(buf, 0, bytesRead);
                            bytesDone += bytesRead;
                            // Multiplying as long avoids int overflow: 30,000,000 bytes times 100
                            // is 3,000,000,000, above int.MaxValue; with totalLen 60,000,000 that
                            // gives 50.
                            WorkingProgress = (int)(bytesDone * 100L / totalLen);
                            bytesRead = await downloadStream.ReadAsync(buf, 0, buf.Length);
                        }
                    }
                }
                Logger.Debug("Cloud software has been downloaded successfully", true);
            }
            catch (Exception e)
            {
                Logger.Error("Failed to download software installer: " + e.Message, true);
                Error = e.Message;
                WorkingProgress = 100;
                return;
            }

            // start installer App and close install App
            try
            {
                Info = $"Installing {_appName} v{_cloudVersion}";
                Logger.Info(Info, true);
                // With UseShellExecute, the runas verb asks Windows to start the installer
                // elevated, and /NORESTART /SILENT go to the installer as its arguments.
                Process process = new Process
                {
                    StartInfo =
                    {
                        FileName = installerPath,
                        Arguments = "/NORESTART /SILENT",
                        UseShellExecute = true,
                        Verb = "runas"
                    }
                };
                process.Start(); // installer will start the App after install, so no need to start App here
                // The shutdown is sent to the UI dispatcher because this method runs on a
                // background task; it runs only if Process.Start did not throw.
                DispatcherHelper.UIDispatcher.Invoke(() => Application.Current.Shutdown());
            }
            catch (Exception e)
            {
                Logger.Error("Failed to start software installer: " + e.Message, true);
                Error = e.Message;
                WorkingProgress = 100;
                return;
            }
        }
    }
}
