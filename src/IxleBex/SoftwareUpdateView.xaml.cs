using System.Windows.Controls;
using GalaSoft.MvvmLight;

namespace IxleBex
{
    /// <summary>
    /// The software update panel; shown while SoftwareUpdateViewModel.Visible is set.
    /// </summary>
    public partial class SoftwareUpdateView : UserControl
    {
        public SoftwareUpdateView()
        {
            InitializeComponent();
            if (!ViewModelBase.IsInDesignModeStatic)
                DataContext = ViewModelLocator.Instance.SoftwareUpdateVm;
        }
    }
}
