/*
 * A singleton that, once Start registers it with the messenger, turns each Message into a window.
 * Info, Warning and Error messages go into one shared notification window that is hidden rather
 * than closed. Query types get a new query dialog for each message, and Custom messages show the
 * message's own view model. Notifications are queued with BeginInvoke, so the sender returns at
 * once. Query and custom dialogs use Invoke, so with Blocking true the sending thread waits until
 * the modal dialog is dismissed. Stop unregisters the handler.
 */
using System;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;

namespace Utils
{
 
    /// <summary>
    /// Handle notification events
    /// </summary>
    class DialogService : ViewModelBase
    {
        private static readonly DialogService _instance = new DialogService();
        private readonly DialogView _notifyDialog;
        private readonly NotifyDialogViewModel _notifyDialogVm;

        public static DialogService Instance => _instance;

        private DialogService()
        {
            _notifyDialogVm = new NotifyDialogViewModel();
            // The notification window's owner is whatever main window exists when the instance is
            // created.
            _notifyDialog = new DialogView()
            {
                DataContext = _notifyDialogVm,
                Owner = System.Windows.Application.Current.MainWindow,
                Topmost = true  // Let the system notification window always be topmost
            };

            // Title changes on the view model are copied to the window on the UI dispatcher.
            _notifyDialogVm.PropertyChanged += (_, e) =>
            {
                // Reflect notification title
                if (e.PropertyName == nameof(_notifyDialogVm.Title))
                    GalaSoft.MvvmLight.Threading.DispatcherHelper.UIDispatcher.Invoke(() => _notifyDialog.Title = _notifyDialogVm.Title);
            };

            _notifyDialogVm.EventDialogDone += (_, e) =>
            {
                _notifyDialog.Visibility = System.Windows.Visibility.Collapsed;
            };

            // Closing is cancelled and the window only hidden, so the same window and its view
            // model are reused for later notifications.
            _notifyDialog.Closing += (_, e) =>
            {
                e.Cancel = true;
                _notifyDialog.Visibility = System.Windows.Visibility.Collapsed;
            };
        }

        public void Start()
        {
            MessengerInstance.Register<Message>(this, ProcessMessage);
        }

        public void Stop()
        {
            MessengerInstance.Unregister<Message>(this, ProcessMessage);
        }

        private void ProcessMessage(Message message)
        {
            switch(message.MsgType)
            {
                case Message.Type.Info:
                case Message.Type.Warning:
                case Message.Type.Error:
                    GalaSoft.MvvmLight.Threading.DispatcherHelper.UIDispatcher.BeginInvoke(new Action(() => ShowNotificationDialog(message)));
                    break;
                case Message.Type.Query:
                case Message.Type.QueryInfo:
                case Message.Type.QueryWarning:
                case Message.Type.QueryError:
                    GalaSoft.MvvmLight.Threading.DispatcherHelper.UIDispatcher.Invoke(() => ShowQueryDialog(message));
                    break;
                case Message.Type.Custom:
                    GalaSoft.MvvmLight.Threading.DispatcherHelper.UIDispatcher.Invoke(() => ShowCustomDialog(message));
                    break;
            }
        }

        private void ShowCustomDialog(Message message)
        {
            if (message.CustomViewModel != null)
            {
                // Each custom dialog is a new window owned by the main window and kept out of the
                // taskbar.
                var dialog = new DialogView { DataContext = message.CustomViewModel, Owner = System.Windows.Application.Current.MainWindow, 
                                              ShowInTaskbar = false, Title = message.Brief };

                message.CustomViewModel.EventDialogDone +=
                    (_, e) =>
                    {
                        message.Callback?.Invoke(e.Result);
                        // Cleared after use so the Closing handler, which runs when the window is
                        // closed next, does not also report Cancel.
                        message.Callback = null;
                        GalaSoft.MvvmLight.Threading.DispatcherHelper.UIDispatcher.Invoke(() => dialog.Close());
                    };

                dialog.Loaded += (_, e) =>
                {
                    message.CustomViewModel.OwnerDialog = dialog;
                    message.CustomViewModel.DialogLoaded();
                };

                dialog.Closing += (_, e) =>
                {
                    message.CustomViewModel.DialogClosing();
                    message.CustomViewModel.OwnerDialog = null;
                    // Closing the window without a result, for example from the title bar, reports
                    // Cancel; after a normal result the callback is already null.
                    message.Callback?.Invoke(Message.Result.Cancel);
                };

                if (message.Blocking)
                    dialog.ShowDialog();
                else
                    dialog.Show();
            }
        }

        private void ShowQueryDialog(Message message)
        {
            // Options default to "Yes" and "No" when the sender sets none.
            var queryDialogVm = new QueryDialogViewModel { Title = message.Brief, Content = message.Detail, Options = message.QueryOptions, QueryType = message.MsgType };
            var dialog = new DialogView { DataContext = queryDialogVm};

            dialog.Title = message.Brief;
            dialog.Owner = System.Windows.Application.Current.MainWindow;
            dialog.Topmost = true;          // Let this window always be topmost

            queryDialogVm.EventDialogDone +=
                (_, e) =>
                {
                    message.Callback?.Invoke(e.Result);
                    // Cleared for the same reason as in the custom dialog: the Close call that
                    // follows would otherwise also report Cancel.
                    message.Callback = null;
                    dialog.Close();
                };

            dialog.Closing += (_, e) =>
            {
                message.Callback?.Invoke(Message.Result.Cancel);
            };

            if (message.Blocking)
                dialog.ShowDialog();
            else
                dialog.Show();
        }


        private void ShowNotificationDialog(Message message)
        {
            // The message is added to the shared notification view model and the hidden window is
            // made visible again.
            _notifyDialogVm.AddNotification(message);
            _notifyDialog.Visibility = System.Windows.Visibility.Visible;
        }
    }
}
