using System.Windows.Controls;
using GalaSoft.MvvmLight;

namespace IxleBex
{
    /// <summary>
    /// The notices of the selected device, with their option and close buttons.
    /// </summary>
    public partial class NoticeView : UserControl
    {
        public NoticeView()
        {
            InitializeComponent();
            if (!ViewModelBase.IsInDesignModeStatic)
                DataContext = ViewModelLocator.Instance.NoticeVm;
        }
    }
}
