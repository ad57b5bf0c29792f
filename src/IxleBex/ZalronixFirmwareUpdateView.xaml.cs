using System.Windows.Controls;

namespace IxleBex
{
    /// <summary>
    /// Interaction logic for ZalronixFirmwareUpdateView.xaml
    /// </summary>
    public partial class ZalronixFirmwareUpdateView : UserControl
    {
        public ZalronixFirmwareUpdateView()
        {
            InitializeComponent();
        }
    }
}
