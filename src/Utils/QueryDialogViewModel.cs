using GalaSoft.MvvmLight.CommandWpf;
using System;
using System.Windows.Input;

namespace Utils
{
    class QueryDialogViewModel : ViewModelMessage
    {
        public string Title { get; set; }
        public string Content { get; set; }
        public string[] Options { get; set; }
        public Message.Type QueryType { get; set; }

        public ICommand SelectOptionCommand { get; private set; }


        public QueryDialogViewModel()
        {
            if (IsInDesignMode)
            {
                Content = "There are unsaved changes. Do you want to save and apply them?";
                Options = new string[] { "Yes", "No" };
            }

            SelectOptionCommand = new RelayCommand<string>(
                (string option) =>
                {
                    // The option's position in Options is added to QueryOption1, so the second option
                    // yields QueryOption2. Options must be set before an option is selected.
                    int optionIdx = Array.IndexOf(Options, option);
                    var result = (Message.Result)((int)Message.Result.QueryOption1 + optionIdx);
                    OnDialogDone(this, new MessageResultEventArgs(result));
                },
                (string option) => { return true; }
                );
        }
    }
}
