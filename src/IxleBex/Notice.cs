/*
 * Carries a notice through the MvvmLight messenger: its severity, text, remark, option labels and
 * a callback that receives the result that was picked.
 */
using System.Windows;
using System.Windows.Markup;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Views;
using Utils;

namespace IxleBex
{
    class Notice : MessageBase
    {
        public enum Severity
        {
            Info,
            Warning,
            Error
        }

        public enum Result
        {
            None,
            Option1,
            Option2,
            Option3
        }

        public delegate void SenderCallback(Notice notice, Result result);
        
        public Severity Severe { get; set; }
        public string Content { get; set; } = string.Empty;
        public string Remark { get; set; } = string.Empty;
        public string[] Options { get; set; }
        /// <summary>
        /// Called with the notice itself and the result. Both senders in
        /// ZalronixDeviceInfoViewModel ignore the notice argument and act only on Option1, which
        /// matches their single option label.
        /// </summary>
        public SenderCallback Callback { get; set; }
    }
}
