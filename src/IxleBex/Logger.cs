using System;
using System.IO;

namespace IxleBex
{
    /// <summary>
    /// One entry of the log: when, how severe and what.
    /// </summary>
    class LogItem
    {
        public enum Level { Debug, Info, Warn, Error }

        public DateTime Time { get; set; }
        public Level Severity { get; set; }
        public string Text { get; set; }

        public override string ToString() => $"{Time:yyyy-MM-dd HH:mm:ss.fff} [{Severity}] {Text}";
    }

    class LogEventArgs : EventArgs
    {
        public LogEventArgs(LogItem logItem) { LogItem = logItem; }
        public LogItem LogItem { get; }
    }

    /// <summary>
    /// Writes every entry to LogDir/log.txt. Info raises EventInfo, Warn and Error raise
    /// EventError, unless the caller passes true to keep the entry in the file only.
    /// </summary>
    static class Logger
    {
        private static readonly object _sync = new object();
        private static StreamWriter _writer;

        public static event EventHandler<LogEventArgs> EventInfo;
        public static event EventHandler<LogEventArgs> EventError;

        public static void Debug(string message, bool fileOnly = false) => Write(LogItem.Level.Debug, message, fileOnly);

        public static void Info(string message, bool fileOnly = false) => Write(LogItem.Level.Info, message, fileOnly);

        public static void Warn(string message, bool fileOnly = false) => Write(LogItem.Level.Warn, message, fileOnly);

        public static void Error(string message, bool fileOnly = false) => Write(LogItem.Level.Error, message, fileOnly);

        public static void Error(Exception exception, string message, bool fileOnly = false)
            => Write(LogItem.Level.Error, exception == null ? message : $"{message}: {exception.Message}\n{exception}", fileOnly);

        /// <summary>
        /// Closes the log file; a later entry opens it again.
        /// </summary>
        public static void Shutdown()
        {
            lock (_sync)
            {
                _writer?.Dispose();
                _writer = null;
            }
        }

        private static void Write(LogItem.Level level, string message, bool fileOnly)
        {
            var item = new LogItem { Time = DateTime.Now, Severity = level, Text = message };
            lock (_sync)
            {
                try
                {
                    // Shared for reading and writing, so the issue report can attach the open log.
                    _writer ??= new StreamWriter(new FileStream(Path.Combine(FolderLocator.LogDir, "log.txt"), FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
                    _writer.WriteLine(item);
                }
                catch
                {
                    // Logging must never break the caller.
                }
            }

            if (fileOnly) return;
            if (level == LogItem.Level.Info)
                EventInfo?.Invoke(null, new LogEventArgs(item));
            else if (level != LogItem.Level.Debug)
                EventError?.Invoke(null, new LogEventArgs(item));
        }
    }
}
