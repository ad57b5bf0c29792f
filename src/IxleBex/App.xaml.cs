using System;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using System.Diagnostics;
using System.Linq;
using System.IO;


namespace IxleBex
{
    public partial class App{
        //only one instance
        static Mutex _mutexOneAppInstance = new Mutex(false, "IxleBex_by_Dev_2024");
        /// <summary>
        /// Set once a crash has been handled or shutdown has begun, so later unhandled exceptions
        /// skip ExceptionHandler and cannot trigger another restart.
        /// </summary>
        bool _exceptionUnhandled;

        public App(){
            //nbug settings
            NBug.Settings.ReleaseMode = true;
            NBug.Settings.UIMode = NBug.Enums.UIMode.None;
            NBug.Settings.StoragePath = FolderLocator.ErrorDir;
            NBug.Settings.MiniDumpType = NBug.Enums.MiniDumpType.None;
            NBug.Settings.WriteLogToDisk = false;
            // Kept false so ExceptionHandler still runs and can shut down with a restart.
            NBug.Settings.ExitApplicationImmediately = false;

            // NBug is subscribed first so it runs before ExceptionHandler and stores its report in
            // ErrorDir, where the next startup looks for Exception_*.zip.
            AppDomain.CurrentDomain.UnhandledException += NBug.Handler.UnhandledException;
            Current.DispatcherUnhandledException += NBug.Handler.DispatcherUnhandledException;

            AppDomain.CurrentDomain.UnhandledException += (s,e) => ExceptionHandler(e.ExceptionObject as Exception);
            Current.DispatcherUnhandledException += (s, e) => ExceptionHandler(e.Exception);

            //overwrite the default culture to keep English culture
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture("en-EN");
        }

        //Application started
        private void Application_Startup(object sender, StartupEventArgs e){
            // The designer runs this too; skip logging, the instance check and the window there.
            if (ViewModelBase.IsInDesignModeStatic) return;

            Logger.Info("");
            var ver = Assembly.GetEntryAssembly().GetName().Version;
            Logger.Debug($"******** ZALRONIX Device Manager v{ver} started ********");
            Logger.Info("Software build date and time: " + IxleBex.Properties.Resources.BuildDate.Replace("\r\n",""));
            Logger.Info("Software build mode: Release");

            //check if any other running instance existed
            try{
                // When no other instance holds the mutex, the wait takes it at once; otherwise it
                // fails after one second.
                if (!_mutexOneAppInstance.WaitOne(TimeSpan.FromSeconds(1), true)){
                    Logger.Warn("Another instance of this application is already running", true);
                    MessageBox.Show("Another instance of this application is already running", "ZALRONIX Device Manager", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    Shutdown();
                    return;
                }
            }
            catch (Exception ex){
                Logger.Error(ex, "Failed to start ZALRONIX Device Manager");
                Shutdown();
                return;
            }

            // Must run on the UI thread, before the window and view models are created.
            DispatcherHelper.Initialize();

            //prevent MSC CD sent from ZALRONIX firmware being playing...
            Autoplay.Instance.PreventAutoPlay(AutorunContent.UnknownContent);

            var m = new MainWindowView();
            m.DataContext = ViewModelLocator.Instance.MainWindowVm;
            m.Loaded += (s, arg) => {
                //start dialog service
                Utils.DialogService.Instance.Start();

                //check if unexpected exception occured last time and offer user the option to report the error
                if (AppSetting.Instance.ExceptionUnhandled){
                    // Cleared before asking, so each crash is offered for reporting only once.
                    AppSetting.Instance.ExceptionUnhandled = false;
                    var confirmed = false;
                    var msg = new Utils.Message {
                        MsgType = Utils.Message.Type.QueryWarning,
                        Brief = "Unexpected error",
                        Detail = "An unexpected error has occurred. The application has restarted to recover from the error. We apologize for the inconvenience.\n\n" +
                                 "Would you like to report the issue to Contoso Racing?",
                        QueryOptions = new[] { "Yes, let me report the issue", "No, ignore the issue" },
                        Callback = result => confirmed = result == Utils.Message.Result.QueryOption1
                    };
                    // confirmed is read right after Send, so the recipient must invoke Callback
                    // before Send returns.
                    Messenger.Default.Send(msg);
                    if (confirmed){
                        //send report
                        var vm = new IssueReportViewModel() ;
                        // Takes the last report the enumeration yields; with none, nothing is
                        // attached.
                        var errZip = Directory.EnumerateFiles(FolderLocator.ErrorDir, "Exception_*.zip").LastOrDefault();
                        if (errZip != null) vm.AttachmentList.Add(errZip);
                        var logfile = Path.Combine(FolderLocator.LogDir, "log.txt");
                        if (File.Exists(logfile)) vm.AttachmentList.Add(logfile);
                        Messenger.Default.Send(new Utils.Message{
                            Brief = "Issue report",
                            MsgType = Utils.Message.Type.Custom,
                            CustomViewModel = vm
                        });
                    }
                }

                //check for a new installation
                var appVer = new Version(FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion);
                if (appVer != new Version(AppSetting.Instance.AppVersion)){
                    AppSetting.Instance.AppVersion = appVer.ToString();
                    Messenger.Default.Send(new Utils.Message{ MsgType = Utils.Message.Type.Info, Brief = "Installation done", Detail = $"ZALRONIX Device Manager v{appVer} has been installed successfully."});
                }
            };
            m.Show();
        }

        //Application existing
        private void Application_Exit(object sender, ExitEventArgs e){
            // Exceptions raised while disposing no longer reach ExceptionHandler, so they cannot
            // start a second restart.
            _exceptionUnhandled = true;
            ViewModelLocator.Instance.MainWindowVm.Dispose();
            Logger.Info("ZALRONIX Device Manager is closing...", true);
            Logger.Shutdown();

            //restart
            if (ViewModelLocator.Instance.MainWindowVm.SoftwareRestarting){
                // The single-instance mutex is released first, so the new process can take it.
                _mutexOneAppInstance.ReleaseMutex();
                Process.Start(ResourceAssembly.Location);
            }
        }

        // Handle the unhandled exceptions and restart
        void ExceptionHandler(Exception exception){
            // Both events may fire for one failure; only the first is acted on.
            if (_exceptionUnhandled) return;
            _exceptionUnhandled = true;
            Logger.Error(exception, "Unhandled exception occurred");
            Logger.Warn("Restarting application...");
            // Application_Exit reads this to start a new process, and the persisted flag makes the
            // next start offer an issue report.
            ViewModelLocator.Instance.MainWindowVm.SoftwareRestarting = true;
            AppSetting.Instance.ExceptionUnhandled = true;
            // Exit code 1 marks the crash; Shutdown raises Exit, which runs Application_Exit.
            // Shutdown must run on the UI thread. The AppDomain event may come on a worker thread,
            // and the process ends when it returns, so that thread waits until the UI thread has
            // run Exit (the dispatcher then drops the idle call).
            if (Dispatcher.CheckAccess())
                Shutdown(1);
            else
            {
                Dispatcher.Invoke(() => Shutdown(1));
                Dispatcher.Invoke(() => { }, DispatcherPriority.ApplicationIdle);
            }
        }
    }

}
