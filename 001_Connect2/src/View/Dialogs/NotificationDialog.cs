/*
 * Provides the base dialog window: a Body stack holding the message text and then a right-aligned
 * row of buttons, where each added button sets DialogResult to its own value. Setting DialogResult
 * closes a window opened with ShowDialog, which then returns that value. Subclasses call the
 * protected constructor and then AddButton; the public constructor adds a single OK button.
 */
using System.Windows;
using System.Windows.Controls;
using Connect2.Resource;

namespace Connect2.View.Dialogs
{
    public enum DialogButtonType
    {
        OK
    }

    /// <summary>
    /// A message and its buttons; each button closes the dialog with its own result.
    /// </summary>
    public class NotificationDialog : Window
    {
        protected readonly StackPanel Body = new StackPanel { Margin = new Thickness(16) };
        protected readonly TextBlock MessageText = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 360 };
        /// <summary>
        /// The buttons sit in their own panel, added to Body after the message, so a subclass can
        /// insert controls between the two, as DisconnectDialog does at index 1.
        /// </summary>
        private readonly StackPanel _buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };

        /// <summary>
        /// buttonType is not read; any value gives one OK button that returns true.
        /// </summary>
        public NotificationDialog(string message, DialogButtonType buttonType) : this(message)
        {
            AddButton(Text.Dialog.OK, true);
        }

        protected NotificationDialog(string message)
        {
            Title = Text.Common.AppName;
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            MessageText.Text = message;
            Body.Children.Add(MessageText);
            Body.Children.Add(_buttons);
            Content = Body;
        }

        protected void AddButton(string text, bool result)
        {
            Button button = new Button { Content = text, MinWidth = 80, Margin = new Thickness(8, 16, 0, 0) };
            // Setting DialogResult on a window that was not opened with ShowDialog throws
            // InvalidOperationException.
            button.Click += (sender, e) => DialogResult = result;
            _buttons.Children.Add(button);
        }
    }
}
