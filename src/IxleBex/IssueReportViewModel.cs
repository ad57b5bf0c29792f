using System;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Windows.Input;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using Utils;

namespace IxleBex
{
    /// <summary>
    /// Dialog that packs the user's description and the attached files into one zip in ErrorDir and
    /// tells the user where it is, to be sent to the support team.
    /// </summary>
    class IssueReportViewModel : ViewModelMessage
    {
        private string _description = string.Empty;

        public ObservableCollection<string> AttachmentList { get; } = new ObservableCollection<string>();

        public string Description { get => _description; set => Set(ref _description, value); }

        public ICommand SendCommand { get; }
        public ICommand CancelCommand { get; }

        public IssueReportViewModel()
        {
            SendCommand = new RelayCommand(() => Send());
            CancelCommand = new RelayCommand(() => OnDialogDone(this, new MessageResultEventArgs(Message.Result.Cancel)));
        }

        /// <summary>
        /// Writes the report and ends the dialog. Returns the report's path, or null when it could
        /// not be written (the dialog then stays open).
        /// </summary>
        public string Send()
        {
            string reportPath = Path.Combine(FolderLocator.ErrorDir, $"IssueReport_{DateTime.Now:yyyyMMdd_HHmmss}.zip");
            try
            {
                using (var zip = ZipFile.Open(reportPath, ZipArchiveMode.Create))
                {
                    using (var writer = new StreamWriter(zip.CreateEntry("Description.txt").Open()))
                        writer.Write(Description);

                    foreach (var file in AttachmentList)
                    {
                        if (!File.Exists(file)) continue;
                        // The log is still open for writing, so it is read with write sharing.
                        using (var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        using (var entry = zip.CreateEntry(Path.GetFileName(file)).Open())
                            source.CopyTo(entry);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "Failed to create the issue report", true);
                Messenger.Default.Send(new Message { MsgType = Message.Type.Error, Brief = "Issue report", Detail = "Failed to create the issue report: " + e.Message });
                return null;
            }

            Logger.Info("Issue report created: " + reportPath, true);
            Messenger.Default.Send(new Message
            {
                MsgType = Message.Type.Info,
                Brief = "Issue report created",
                Detail = "The issue report has been saved to:\n" + reportPath + "\n\nPlease send this file to Lansalio Motorsports support."
            });
            OnDialogDone(this, new MessageResultEventArgs(Message.Result.Ok));
            return reportPath;
        }
    }
}
