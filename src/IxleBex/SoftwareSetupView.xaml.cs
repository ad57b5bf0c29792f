using System.Windows.Controls;

namespace IxleBex
{
    /// <summary>
    /// Interaction logic for SoftwareSetupView.xaml; the switches edit AppSetting directly.
    /// </summary>
    public partial class SoftwareSetupView : UserControl
    {
        public SoftwareSetupView()
        {
            InitializeComponent();
            settingsPanel.DataContext = AppSetting.Instance;
        }
    }
}
