/*
 * Carries a request from a view model to the dialog service through the messenger: MsgType picks
 * the kind of window, Brief and Detail supply the text, Callback receives the chosen Result, and
 * CustomViewModel supplies the content for Custom. By default it blocks, offers "Yes" and "No",
 * and is stamped with its creation time.
 */
using GalaSoft.MvvmLight.Messaging;
using System;

namespace Utils
{
    class Message : MessageBase  
    {
        public enum Result
        {
            Ok,
            Cancel,
            QueryOption1,
            QueryOption2,
            QueryOption3,
            QueryOption4,
            QueryOption5
        }

        public enum Type
        {
            Info,
            Warning,
            Error,
            Query,
            QueryInfo,
            QueryWarning,
            QueryError,
            Custom
        }

        public Type MsgType { get; set; }
        public delegate void SenderCallback(Result result);
        public SenderCallback Callback { get; set; }
        public ViewModelMessage CustomViewModel { get; set; }

        public string Brief { get; set; } = string.Empty;
        public string Detail { get; set; } = string.Empty;
      

        // Optional message properties
        public string[] QueryOptions { get; set; } = { "Yes", "No" };
        public bool Blocking { get; set; } = true;
        public DateTime TimeStamp { get; set; } = DateTime.Now;
    }
}
