using System.Windows.Controls;

namespace IxleBex
{
    /// <summary>
    /// Interaction logic for ScanningView.xaml
    /// </summary>
    public partial class ScanningView : UserControl
    {
        public ScanningView()
        {
            InitializeComponent();
        }
    }
}
