using System.Windows.Controls;

namespace IxleBex
{
    /// <summary>
    /// Interaction logic for DeviceEnumerationView.xaml
    /// </summary>
    public partial class DeviceEnumerationView : UserControl
    {
        public DeviceEnumerationView()
        {
            InitializeComponent();
        }
    }
}
