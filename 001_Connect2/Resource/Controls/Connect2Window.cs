using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Navigation;

namespace Connect2.Resource.Controls
{
    /// <summary>
    /// The program's window: a NavigationWindow whose pages fill it, with a flyout (the menu) that
    /// opens over it.
    /// </summary>
    public class Connect2Window : NavigationWindow
    {
        private readonly Popup _flyoutPopup = new Popup { StaysOpen = false, Placement = PlacementMode.Relative };

        public Connect2Window()
        {
            ShowsNavigationUI = false;
            _flyoutPopup.PlacementTarget = this;
        }

        public UIElement Flyout
        {
            get { return _flyoutPopup.Child; }
            set { _flyoutPopup.Child = value; }
        }

        public void OpenFlyout()
        {
            _flyoutPopup.IsOpen = true;
        }

        public void CloseFlyout()
        {
            _flyoutPopup.IsOpen = false;
        }
    }
}
