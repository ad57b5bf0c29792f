/*
 * Keeps the list of notices shown to the user and the commands that dismiss them. Outside the
 * designer, ProcessNotice receives each Notice message from the messenger and puts it at the front
 * of NoticeList on the UI dispatcher. The close and option commands pass the chosen Result to the
 * notice's Callback and then remove the notice. NoticeList is a plain List, so every change ends
 * with RefreshNoticeListUi, which is what lets bindings see the change.
 */
using GalaSoft.MvvmLight.CommandWpf;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace IxleBex
{
    class NoticeViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        /// <summary>
        /// Null until the first notice arrives and again after ClearAllNotices, which is why the
        /// commands check for null.
        /// </summary>
        private List<Notice> _noticeList;
        private ICommand _closeNoticeCommand;
        private ICommand _selectOption1Command;
        private ICommand _selectOption2Command;
        private ICommand _selectOption3Command;

        public List<Notice> NoticeList
        {
            get => _noticeList;
            // Set raises PropertyChanged only when the reference changes, so edits made to the
            // same list are not announced here.
            set => Set(ref _noticeList, value, false);
        }

        public ICommand CloseNoticeCommand
        {
            get
            {
                // Created on first read and then reused; its parameter is the Notice that the
                // button belongs to.
                if (_closeNoticeCommand == null)
                {
                    // Can execute only while the list exists and holds this notice, so an already
                    // dismissed notice cannot be handled twice.
                    _closeNoticeCommand = new RelayCommand<Notice>((notice) =>
                    {
                        // Callback runs before removal, so it still finds the notice in
                        // NoticeList; a null Callback is skipped.
                        notice.Callback?.Invoke(notice, Notice.Result.None);
                        NoticeList.Remove(notice);
                        RefreshNoticeListUi();
                    }, notice => NoticeList != null && NoticeList.Contains(notice));
                }

                return _closeNoticeCommand;
            }
        }

        public ICommand SelectOption1Command
        {
            get
            {
                if (_selectOption1Command == null)
                {
                    _selectOption1Command = new RelayCommand<Notice>((notice) =>
                    {
                        // Same flow as closing, except that Option1 is reported; the option
                        // commands differ only in the Result they pass.
                        notice.Callback?.Invoke(notice, Notice.Result.Option1);
                        NoticeList.Remove(notice);
                        RefreshNoticeListUi();
                    }, notice => NoticeList != null && NoticeList.Contains(notice));
                }

                return _selectOption1Command;
            }
        }

        public ICommand SelectOption2Command
        {
            get
            {
                if (_selectOption2Command == null)
                {
                    _selectOption2Command = new RelayCommand<Notice>((notice) =>
                    {
                        notice.Callback?.Invoke(notice, Notice.Result.Option2);
                        NoticeList.Remove(notice);
                        RefreshNoticeListUi();
                    }, notice => NoticeList != null && NoticeList.Contains(notice));
                }

                return _selectOption2Command;
            }
        }

        public ICommand SelectOption3Command
        {
            get
            {
                if (_selectOption3Command == null)
                {
                    _selectOption3Command = new RelayCommand<Notice>((notice) =>
                    {
                        notice.Callback?.Invoke(notice, Notice.Result.Option3);
                        NoticeList.Remove(notice);
                        RefreshNoticeListUi();
                    }, notice => NoticeList != null && NoticeList.Contains(notice));
                }

                return _selectOption3Command;
            }
        }

        public NoticeViewModel()
        {
            if (IsInDesignMode)
            {
                NoticeList = new List<Notice>()
                {
                    new Notice()
                    {
                        Severe = Notice.Severity.Info,
                        Content = "There are unsaved changes on this device",
                        Options = new [] {"Save it", "Do nothing", "Cancel"}
                    },

                    new Notice()
                    {
                        Severe = Notice.Severity.Warning,
                        Content = "An critical error is detected",
                        Options = new [] {"Fix it"}
                    },

                    new Notice()
                    {
                        Severe = Notice.Severity.Error,
                        Content = "Failed to save the settings",
                    },
                };
            }
            else
                MessengerInstance.Register<Notice>(this, ProcessNotice);
        }

        public void ClearAllNotices()
        {
            // Invoke blocks until the UI thread has run the action, and it needs
            // DispatcherHelper.Initialize to have been called.
            GalaSoft.MvvmLight.Threading.DispatcherHelper.UIDispatcher.Invoke(() =>
            {
                // Dropping the list clears the view and disables every command until the next
                // notice creates a new list.
                NoticeList = null;
            });
        }

        void ProcessNotice(Notice notice)
        {
            GalaSoft.MvvmLight.Threading.DispatcherHelper.UIDispatcher.Invoke(() =>
            {
                if (NoticeList == null)
                    NoticeList = new List<Notice>();

                // A notice without a Remark shows its severity name instead, e.g. Warning.
                if (string.IsNullOrEmpty(notice.Remark))
                    notice.Remark = notice.Severe.ToString();

                // Notices with equal Content replace each other, so a repeated message moves to
                // the top instead of appearing twice.
                var alreadyExisting = NoticeList.FirstOrDefault(n => n.Content == notice.Content);
                if (alreadyExisting != null)
                    NoticeList.Remove(alreadyExisting);

                NoticeList.Insert(0, notice);
            });

            RefreshNoticeListUi();
        }

        void RefreshNoticeListUi()
        {
            GalaSoft.MvvmLight.Threading.DispatcherHelper.UIDispatcher.Invoke(() =>
            {
                // Setting null and then the same list makes two real changes, so bound views
                // re-read a list that was edited in place.
                var temp = NoticeList;
                NoticeList = null;
                NoticeList = temp;
            });
        }
    }
}
