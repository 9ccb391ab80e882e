/*
 * Declares an empty WPF Page that the navigation window can show.
 */
using System.Windows.Controls;

namespace Connect2.View.Pages
{
    public class FileTransferToPCPage : Page
    {
    }
}
