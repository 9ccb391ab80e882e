using System.Threading;
using System.Windows;
using GalaSoft.MvvmLight.Threading;

namespace Connect2
{
    /// <summary>
    /// The start. One instance runs at a time: a second start signals the named semaphore, which
    /// brings the first instance's window back, and exits.
    /// </summary>
    public partial class App : Application
    {
        private Semaphore _activateSemaphore;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            bool createdNew;
            _activateSemaphore = new Semaphore(0, int.MaxValue, "WMActiviteSemaphore", out createdNew);
            if (!createdNew)
            {
                _activateSemaphore.Release();
                Shutdown();
                return;
            }

            DispatcherHelper.Initialize();
            MainWindow = new MainWindow();
            MainWindow.Show();
        }
    }
}
