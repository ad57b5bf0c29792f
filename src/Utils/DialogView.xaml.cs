using System.Windows;

namespace Utils
{
    /// <summary>
    /// The window of every dialog; the view model set as DataContext picks its template.
    /// </summary>
    public partial class DialogView : Window
    {
        public DialogView()
            => InitializeComponent();
    }
}
