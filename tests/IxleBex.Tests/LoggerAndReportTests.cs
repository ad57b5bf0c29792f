/*
 * Checks that Logger sends messages to its info and error events by level and quiet flag, while
 * writing every one to log.txt. Also checks that the issue report zips its description together
 * with the attachments that exist.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using IxleBex;
using Utils;
using Xunit;

namespace IxleBex.Tests
{
    public class LoggerAndReportTests
    {
        [Fact]
        public void LogReachesTheWindowUnlessKeptToTheFile()
        {
            // A unique tag lets the handlers ignore log lines that other tests write at the same
            // time.
            string tag = Guid.NewGuid().ToString("N");
            var info = new List<string>();
            var errors = new List<string>();
            EventHandler<LogEventArgs> onInfo = (_, e) => { if (e.LogItem.Text.Contains(tag)) info.Add(e.LogItem.Text); };
            EventHandler<LogEventArgs> onError = (_, e) => { if (e.LogItem.Text.Contains(tag)) errors.Add(e.LogItem.Text); };
            Logger.EventInfo += onInfo;
            Logger.EventError += onError;
            try
            {
                Logger.Debug("debug " + tag);
                Logger.Info("info " + tag);
                Logger.Info("quiet info " + tag, true);
                Logger.Warn("warn " + tag);
                Logger.Error(new InvalidOperationException("boom"), "error " + tag);
                Logger.Error("quiet error " + tag, true);
            }
            finally
            {
                Logger.EventInfo -= onInfo;
                Logger.EventError -= onError;
            }

            // Only the non-quiet Info reaches EventInfo. EventError gets the warning, then the
            // exception entry whose text includes "boom". Debug and the quiet entries raise no
            // event.
            Assert.Equal(new[] { "info " + tag }, info);
            Assert.Equal(2, errors.Count);
            Assert.Contains("boom", errors[1]);

            // After Shutdown the file is read back, and all six tagged lines are there, Debug and
            // quiet ones included.
            Logger.Shutdown();
            var logged = File.ReadAllLines(Path.Combine(FolderLocator.LogDir, "log.txt")).Where(l => l.Contains(tag)).ToList();
            Assert.Equal(6, logged.Count);
        }

        [Fact]
        public void IssueReportPacksTheDescriptionAndAttachments()
        {
            // Writes to the log so log.txt exists and is open while it is attached.
            Logger.Info("something to report", true);       // the log is open while it is attached
            var vm = new IssueReportViewModel { Description = "It stopped" };
            vm.AttachmentList.Add(Path.Combine(FolderLocator.LogDir, "log.txt"));
            // A missing attachment is skipped, so the zip holds only Description.txt and log.txt,
            // in that order.
            vm.AttachmentList.Add("/no/such/file.txt");
            Message.Result? result = null;
            vm.EventDialogDone += (_, e) => result = e.Result;

            // Send returns the zip path under ErrorDir and raises EventDialogDone with Ok before
            // returning.
            string report = vm.Send();

            Assert.Equal(Message.Result.Ok, result);
            Assert.StartsWith(FolderLocator.ErrorDir, report);
            using var zip = ZipFile.OpenRead(report);
            Assert.Equal(new[] { "Description.txt", "log.txt" }, zip.Entries.Select(e => e.Name));
            using var reader = new StreamReader(zip.GetEntry("Description.txt").Open());
            Assert.Equal("It stopped", reader.ReadToEnd());
        }
    }
}
