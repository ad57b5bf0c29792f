using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace IxleBex
{
    /// <summary>
    /// Interaction logic for Zalronix500DeviceSetupView.xaml
    /// </summary>
    public partial class Zalronix500DeviceSetupView : UserControl
    {
        public Zalronix500DeviceSetupView()
        {
            InitializeComponent();
        }

        private void txtFilter_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                var filterControl = sender as TextBox;
                string filterText = filterControl.Text;
                
                // The ItemsControl binds to Parameters and displays this same default view, so
                // filtering here filters the displayed list.
                var defaultView = CollectionViewSource.GetDefaultView((DataContext as Zalronix500DeviceSetupViewModel).Parameters);
                if (string.IsNullOrWhiteSpace(filterText))
                {
                    defaultView.Filter = null;
                    filterControl.Background = Brushes.White;
                    btnEraseFilter.Visibility = Visibility.Hidden;
                }
                else
                {
                    // Case-insensitive substring match on each Parameter's Text, so "pres" matches
                    // "Pressure". The lambda captures this call's filterText, and assigning a new
                    // Filter makes the view refresh.
                    defaultView.Filter = obj => (obj as Parameter).Text.IndexOf(filterText, StringComparison.InvariantCultureIgnoreCase) > -1;
                    filterControl.Background = Brushes.LightPink;
                    btnEraseFilter.Visibility = Visibility.Visible;
                }
            }
            catch {}
        }

        private void btnEraseFilter_Click(object sender, RoutedEventArgs e)
        {
            (DataContext as Zalronix500DeviceSetupViewModel).FilterText = string.Empty;
            // Clearing raises TextChanged, which removes the filter, restores the white background
            // and hides this button.
            txtFilter.Clear();
        }

        /// <summary>
        /// This sets the dirty flat whilst the control has focus with a key press leading to a value change. Unfortunately this means the user has to move
        /// off the control for the value to update despite Text element binding UpdateSourceTrigger in viewmodel being set to PropertyChanged. However, setting
        /// the dirty flag on the parameter here enables the value update button to become enabled at the correct time.
        /// Escape re-reads the parameter from the device and Return writes it to the device.
        /// </summary>
        private void ContentControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // The key event is never marked handled, so the TextBox still receives every key.
            if (sender is ContentControl contentControl)
            {
                if (contentControl.Content is Parameter param && this.DataContext is Zalronix500DeviceSetupViewModel viewModel)
                {
                    // The sender is the ContentControl, so the editor TextBox from the Parameter
                    // template is found by searching its visual tree.
                    var editorText = this.FindElement<TextBox>(contentControl);

                    if (e.Key == Key.Escape)
                    {
                        // Cancel the data entry
                        if (viewModel.ReadParamCommand.CanExecute(param))
                        {
                            viewModel.ReadParamCommand.Execute(param);
                        }
                    }
                    else if (e.Key == Key.Return)
                    {
                        // Push the typed text into ParsedValue first so the write below sends the
                        // current value.
                        if (editorText != null)
                        {
                            // Workaround for inconsistent UpdateSourceTrigger (PropertyChanged) using Text element
                            editorText.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                        }

                        // Update the device
                        if (viewModel.WriteParamCommand.CanExecute(param))
                        {
                            viewModel.WriteParamCommand.Execute(param);
                        }
                    }

                    // Drive the parameter dirty state with editor text, whether letter, number or editing keys are pressed
                    //
                    // Note that the sender is the calling ContentControl rather than the TextBox for the editor text;
                    // hence, the custom function FindElement is used to find the TextBox
                    else if (editorText != null && param.CanWrite)
                    {
                        // This runs before the TextBox handles the key, so Dirty is set even if
                        // the key leaves the text unchanged. Arrows, Tab and other keys not listed
                        // here never set it.
                        if ((e.Key >= Key.A && e.Key <= Key.Z)
                            || (e.Key >= Key.D0 && e.Key <= Key.D9)
                            || (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9)
                            || e.Key == Key.Add
                            || e.Key == Key.Subtract
                            || e.Key == Key.Back
                            || e.Key == Key.Space
                            || e.Key == Key.Delete)
                        {
                            param.Dirty = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Depth-first search of the children only, not the element itself. Returns the first match
        /// in child order, or null if there is none.
        /// </summary>
        private T FindElement<T>(FrameworkElement element) where T : FrameworkElement
        {
            T foundElement = null;

            int count = VisualTreeHelper.GetChildrenCount(element);
            for (int index = 0; index < count; index++)
            {
                // Should we find the TextBox control used for ParsedValue, return it
                if (VisualTreeHelper.GetChild(element, index) is FrameworkElement listedElement)
                {
                    if (listedElement is T)
                    {
                        foundElement = (T)listedElement;
                        break;
                    }

                    // Recursive function to get TextBox control
                    foundElement = FindElement<T>(listedElement);

                    if (foundElement != null)
                    {
                        break;
                    }
                }
            }

            return foundElement;
        }
    }
}
