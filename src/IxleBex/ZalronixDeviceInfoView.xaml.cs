using System.Windows.Controls;

namespace IxleBex
{
    /// <summary>
    /// Interaction logic for ZalronixDeviceInfoView.xaml
    /// </summary>
    public partial class ZalronixDeviceInfoView : UserControl
    {
        public ZalronixDeviceInfoView()
        {
            InitializeComponent();
        }
    }
}
