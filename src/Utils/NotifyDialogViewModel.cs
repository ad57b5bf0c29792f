/*
 * Keeps a list of up to 100 notifications and exposes the selected one through bindable properties
 * for a dialog. AddNotification appends and shows the newest entry, and ShowNext and ShowPrev move
 * the selection. AcknowledgeNotification invokes the selected message's callback, removes it and
 * shows the newest one left, raising OnDialogDone once the list is empty. _messageIdx is the
 * shared cursor and stays -1 until a message is shown.
 */
using GalaSoft.MvvmLight.CommandWpf;
using System;
using System.Collections.Generic;
using System.Windows.Input;

namespace Utils
{
    class NotifyDialogViewModel : ViewModelMessage
    {
        public enum Type { Info, Warning, Error };

        private Type _msgType;
        private DateTime _timeStamp;
        private string _title;
        private string _content;
        private bool _hasNext;
        private bool _hasPrev;

        public Type MsgType { get => _msgType; set => Set(ref _msgType, value); }
        public DateTime TimeStamp { get => _timeStamp; set => Set(ref _timeStamp, value); }
        public string Title { get => _title; set => Set(ref _title, value); }
        public string Content { get => _content; set => Set(ref _content, value); }
        public bool HasNext { get => _hasNext; set => Set(ref _hasNext, value); }
        public bool HasPrev { get => _hasPrev; set => Set(ref _hasPrev, value); }

        public ICommand AckCommand { get; private set; }

        public ICommand ShowNextCommand { get; private set; }
        public ICommand ShowPrevCommand { get; private set; }

        private readonly List<Message> _messageList;

        private int _messageIdx = -1;


        public NotifyDialogViewModel()
        {
            // Sample values for the designer only; at run time the properties start at their
            // defaults.
            if (IsInDesignMode)
            {
                (Content, TimeStamp, MsgType, HasNext, HasPrev) = ("Failed to save the changed settings to the device. Please go to Hub Setup page and retry saving.", DateTime.Now, Type.Error, true, true);
            }

            AckCommand = new RelayCommand(AcknowledgeNotification);
            ShowNextCommand = new RelayCommand(ShowNext);
            ShowPrevCommand = new RelayCommand(ShowPrev);

            _messageList = new List<Message>();
        }

        public void AddNotification(Message notification)
        {
            // Only the last entry is compared, so an identical message arriving right after it is
            // dropped, but the same message with another one in between is kept.
            if (_messageList.Count > 0)
            {
                Message lastNotification = _messageList[_messageList.Count - 1];
                if (notification.Brief == lastNotification.Brief &&
                    notification.Detail == lastNotification.Detail &&
                    notification.MsgType == lastNotification.MsgType &&
                    notification.TimeStamp == lastNotification.TimeStamp)
                    return;
            }
            _messageList.Add(notification);

            // Drops the oldest entry once the count passes 100; the ShowNotification call below
            // then resets the cursor, so it does not keep pointing at a shifted entry.
            if (_messageList.Count > 100)
                _messageList.RemoveAt(0);

            ShowNotification(_messageList.Count - 1);
        }

        private void ShowNotification(int msgIdx)
        {
            if (msgIdx >= 0 && msgIdx < _messageList.Count)
            {
                Message msg = _messageList[msgIdx];
                _messageIdx = msgIdx;
                // Any Message.Type other than Error or Warning is shown as Info.
                MsgType = msg.MsgType == Message.Type.Error ? Type.Error : (msg.MsgType == Message.Type.Warning ? Type.Warning : Type.Info);
                TimeStamp = msg.TimeStamp;
                Title = msg.Brief;
                Content = msg.Detail;
                // For example, with three messages and msgIdx 1, HasNext and HasPrev are both
                // true; at index 2 HasNext becomes false.
                HasNext = msgIdx >= 0 && msgIdx < _messageList.Count - 1;
                HasPrev = msgIdx > 0;
            }
        }

        private void AcknowledgeNotification()
        {
            if (_messageIdx >= 0 && _messageIdx < _messageList.Count)
            {
                _messageList[_messageIdx].Callback?.Invoke(Message.Result.Ok);
                _messageList.RemoveAt(_messageIdx);
                // After removal the newest message is shown, not the neighbour of the acknowledged
                // one.
                if (_messageList.Count > 0)
                    ShowNotification(_messageList.Count - 1);
                else
                    OnDialogDone(this, new MessageResultEventArgs(Message.Result.Ok));
            }
        }

        private void ShowNext()
        {
            if (_messageIdx < _messageList.Count - 1)
                ShowNotification(_messageIdx + 1);
        }

        private void ShowPrev()
        {
            if (_messageIdx > 0)
                ShowNotification(_messageIdx - 1);
        }
    }
}
