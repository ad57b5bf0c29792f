/*
 * Base class for content shown in a custom dialog. Calling OnDialogDone raises EventDialogDone, on
 * which the dialog service runs the message callback and closes the window. DialogLoaded and
 * DialogClosing run as the window loads and closes, and OwnerDialog is set between those two
 * calls.
 */
using System;
using GalaSoft.MvvmLight;

namespace Utils
{
    class MessageResultEventArgs : EventArgs
    {
        public MessageResultEventArgs(Message.Result result) {Result = result;}
        public Message.Result Result { get; set; }
    }

    class ViewModelMessage : ViewModelBase
    {
        public delegate void EventDialogDoneHandler(object sender, MessageResultEventArgs eventArgs);
        public event EventDialogDoneHandler EventDialogDone;
        protected void OnDialogDone(object sender, MessageResultEventArgs eventArgs)
        {
            EventDialogDone?.Invoke(sender, eventArgs);
        }

        public virtual void DialogLoaded(){}

        public virtual void DialogClosing(){}

        public DialogView OwnerDialog { get; set; }
    }
}
