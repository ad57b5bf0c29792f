// Stand-in for NBug, the crash reporter library, which no package registry serves.
// It holds only the members the program calls: the settings, the two enums and the two
// handlers. A handler writes one report, Exception_<time>.zip, into Settings.StoragePath
// (exception type, message and stack trace); the program offers it for an issue report on
// its next start.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows.Threading;

namespace NBug.Enums
{
    public enum UIMode { None, Minimal, Normal, Full }

    public enum MiniDumpType { None, Tiny, Normal, Full }
}

namespace NBug
{
    public static class Settings
    {
        public static bool ReleaseMode { get; set; }
        public static Enums.UIMode UIMode { get; set; }
        public static string StoragePath { get; set; } = ".";
        public static Enums.MiniDumpType MiniDumpType { get; set; }
        public static bool WriteLogToDisk { get; set; }
        public static bool ExitApplicationImmediately { get; set; } = true;
    }

    public static class Handler
    {
        public static void UnhandledException(object sender, UnhandledExceptionEventArgs e)
            => Report(e.ExceptionObject as Exception);

        public static void DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
            => Report(e.Exception);

        static void Report(Exception exception)
        {
            if (exception == null) return;
            try
            {
                Directory.CreateDirectory(Settings.StoragePath);
                var path = Path.Combine(Settings.StoragePath, $"Exception_{DateTime.Now:yyyyMMdd_HHmmss_fff}.zip");
                using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
                using (var writer = new StreamWriter(zip.CreateEntry("Exception.txt").Open(), Encoding.UTF8))
                {
                    writer.WriteLine($"Time: {DateTime.Now:O}");
                    writer.WriteLine($"Type: {exception.GetType().FullName}");
                    writer.WriteLine($"Message: {exception.Message}");
                    writer.WriteLine(exception.ToString());
                }
            }
            catch
            {
                // A failing reporter must not hide the original exception.
            }

            if (Settings.ExitApplicationImmediately)
                Environment.Exit(1);
        }
    }
}
