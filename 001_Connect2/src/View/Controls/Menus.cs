/*
 * Builds the flyout menu as a ListBox of MenuItem objects that shows each item's Name, with a
 * single file-transfer entry.
 */
using System.Windows.Controls;
using Connect2.Resource;

namespace Connect2.View.Controls
{
    /// <summary>
    /// The window's flyout menu.
    /// </summary>
    public class Menus : UserControl
    {
        public Menus()
        {
            MenuList = new ListBox { DisplayMemberPath = "Name" };
            MenuList.Items.Add(new Connect2.Model.MenuItem { Name = Text.Menu.FileTransfer });
            Content = MenuList;
        }

        /// <summary>
        /// Only the constructor sets it; the public getter lets the owner reach the list.
        /// </summary>
        public ListBox MenuList { get; private set; }
    }
}
