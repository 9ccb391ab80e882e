/*
 * Defines a page whose whole content is an indeterminate progress bar, exposed as LoadingControl
 * so that other code can reach it.
 */
using System.Windows.Controls;

namespace Connect2.View.Pages
{
    public class FileTransferPage : Page
    {
        public FileTransferPage()
        {
            LoadingControl = new ProgressBar { IsIndeterminate = true };
            Content = LoadingControl;
        }

        /// <summary>
        /// Shown while the page connects.
        /// </summary>
        public ProgressBar LoadingControl { get; private set; }
    }
}
