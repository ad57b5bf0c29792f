using System.Windows.Controls;

namespace Utils
{
    /// <summary>
    /// Visual method and fields to define the design layout
    /// of a query dialog.
    /// </summary>
    public partial class QueryDialogView : UserControl
    {
        /// <summary>
        /// Constructor for a new object.
        /// </summary>
        public QueryDialogView()
            => InitializeComponent();
    }
}
