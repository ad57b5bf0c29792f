/*
 * Code-behind for the main window. It lets the user drag SoftwareUpdateControl across
 * MainWindowGrid with the left mouse button by replacing its TranslateTransform, opens a button's
 * context menu above the button, and opens a web page when an image is clicked.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Diagnostics;

namespace IxleBex
{
    /// <summary>
    /// Interaction logic for MainWindowView.xaml
    /// </summary>
    public partial class MainWindowView : Window{

        public MainWindowView(){
            InitializeComponent();
        }

        private bool _isMoving;
        private Point? _otaUpdateViewPos;
        private double _deltaX;
        private double _deltaY;
        private TranslateTransform _currentTT;

        private void SoftwareUpdateControl_PreviewMouseDown(object sender, MouseButtonEventArgs e){
            if (e.LeftButton == MouseButtonState.Pressed){
                // If the last drag never saw a mouse-up, its offset is kept here, so the new drag
                // continues from it.
                if (_isMoving){
                    _currentTT = SoftwareUpdateControl.RenderTransform as TranslateTransform;
                    _isMoving = false;
                }
                // The control's grid position is cached only on the first press and reused as the
                // fixed origin for every later drag.
                if (_otaUpdateViewPos == null)
                    _otaUpdateViewPos = SoftwareUpdateControl.TransformToAncestor(MainWindowGrid)
                        .Transform(new Point(0, 0));
                var ptl = Mouse.GetPosition(MainWindowGrid);
                _deltaX = ptl.X - _otaUpdateViewPos.Value.X;
                _deltaY = ptl.Y - _otaUpdateViewPos.Value.Y;
                _isMoving = true;
            }
        }

        private void MainWindowGrid_PreviewMouseUp(object sender, MouseButtonEventArgs e){
            if (e.LeftButton == MouseButtonState.Released){
                // Keeps the finished offset so the next drag adds to it instead of starting from
                // zero.
                _currentTT = SoftwareUpdateControl.RenderTransform as TranslateTransform;
                _isMoving = false;
            }
        }
        private void MainWindowGrid_PreviewMouseMove(object sender, MouseEventArgs e){
            if (e.LeftButton == MouseButtonState.Pressed && this._isMoving){
                var ptl = Mouse.GetPosition(MainWindowGrid);
                // The result is the negated offset, pointer − press point + previous offset.
                // Example: with a previous X of 30 and a press at 200, moving to 210 gives a new X
                // of 40.
                var x = (_currentTT == null ? _otaUpdateViewPos.Value.X : _otaUpdateViewPos.Value.X - _currentTT.X) + _deltaX - ptl.X;
                var y = (_currentTT == null ? _otaUpdateViewPos.Value.Y : _otaUpdateViewPos.Value.Y - _currentTT.Y) + _deltaY - ptl.Y;
                SoftwareUpdateControl.RenderTransform = new TranslateTransform(-x, -y);
            }
        }

        private void ButtonMore_Click(object sender, RoutedEventArgs e){
            var btn = sender as Button;
            var menu = btn.ContextMenu;
            // Placement needs a target, so the menu opens directly above the clicked button.
            menu.PlacementTarget = btn;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
            menu.IsOpen = true;
            e.Handled = true;
        }

        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            Process.Start("https://www.contosoracing.example/");
        }
    }
}
