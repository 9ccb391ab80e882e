/*
 * Hosts the app's single navigation window and turns MVVM Light messages into page changes and
 * dialogs. The constructor registers every Messenger handler before it picks the first page. Most
 * handlers switch to the UI thread before they touch navigation. Closing the window only hides it
 * to a tray icon, and the tray's Quit item is the one path that sets the close flag and really
 * closes it. A background worker waits on a named system semaphore and brings the window back each
 * time the semaphore is released; Quit wakes that worker through the same semaphore so it can
 * exit.
 */
using Connect2.Model;
using Connect2.Resource;
using Connect2.View.Dialogs;
using Connect2.View.Pages;
using ConnectTo.Foundation.Core;
using Com.Evritra.Fox.Network;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using Shareit.Foundation.Data;
using System;
using System.ComponentModel;
using System.Runtime.Remoting.Messaging;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media.Animation;

namespace Connect2
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Connect2.Resource.Controls.Connect2Window
    {
        // 托盘图标
        private NotifyIcon notifyIcon;
        // 是否关闭程序
        private bool bNeedClose;
        // 监听后台线程
        private BackgroundWorker backgroundWorker;

        // 托盘图标
        public NotifyIcon NotifyIcon
        {
            // Null until IconShow creates the tray icon; Quit hides and disposes it.
            get { return notifyIcon; }
            set { notifyIcon = value; }
        }

        /// <summary>
        /// 构造方法
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            // Handlers are registered before the first page is built, so any message a page sends
            // while it is being constructed can already reach this window.
            Register();
            // With AvatarEnabled false the first page is ConfrmRecordMetricsPage, otherwise it is
            // WaitForPairPage. The page is set as Content directly, not through Navigate.
            if (!ConnectTo.Foundation.Business.Env.Instance.Config.AvatarEnabled)
            {
                Content = new ConfrmRecordMetricsPage();
            }
            else
            {
                Content = new WaitForPairPage();
            }
            Loaded += MainWindow_Loaded1;
        }

        // 加载完成
        private void MainWindow_Loaded1(object sender, RoutedEventArgs e)
        {
        }

        // 关闭
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
        }

        /// <summary>
        /// 注册所有消息事件
        /// </summary>
        private void Register()
        {
            // Every handler uses this window as recipient, and the token keeps messages of the
            // same type apart: a string message reaches only the handler whose token matches.
            var msgDispatcher = Messenger.Default;
            // 打开菜单
            msgDispatcher.Register<string>(this,
                "OpenMenuToken",
                str =>
                {
                    // The two menu handlers call the flyout directly without marshalling, so these
                    // tokens have to be sent from the UI thread.
                    OpenFlyout();
                });

            // 关闭菜单
            msgDispatcher.Register<string>(this,
                "CloseMenuToken",
                str =>
                {
                    CloseFlyout();
                });

            // 打开文件传输界面
            msgDispatcher.Register<DeviceType>(this,
                "FileTransferToken",
                type =>
                {
                    // CheckBeginInvokeOnUI runs the lambda at once when already on the UI thread
                    // and otherwise queues it, so background threads can ask for navigation.
                    DispatcherHelper.CheckBeginInvokeOnUI(() =>
                    {
                        // Only DeviceType.PC gets the PC transfer page; every other device type
                        // goes to FileTransferPage.
                        if (type == DeviceType.PC)
                        {
                            Navigate(new FileTransferToPCPage());
                        }
                        else
                        {
                            Navigate(new FileTransferPage());
                        }
                    });
                });

            // 打开文件传输历史记录界面
            msgDispatcher.Register<string>(this,
                "TransferHistoryToken",
                str =>
                {
                    DispatcherHelper.CheckBeginInvokeOnUI(() =>
                    {
                        Navigate(new HistoryPage());
                    });
                });

            // 系统热点不可用
            msgDispatcher.Register<string>(this,
                "HotspotUnavailable",
                str =>
                {
                    DispatcherHelper.CheckBeginInvokeOnUI(() =>
                    {
                        // Acts only while HotspotPage is showing; on any other page the message is
                        // ignored.
                        if (NavigationService.Content is HotspotPage)
                        {
                            // If Flyout is not a Menus control, the window stays on HotspotPage.
                            Connect2.View.Controls.Menus menus = Flyout as Connect2.View.Controls.Menus;
                            if (menus != null)
                            {
                                // Example: a menu that holds an item named with the FileTransfer
                                // text leads to FileTransferPage, and the return skips the
                                // fallback; a menu without one leads to WaitForPairPage.
                                foreach (Connect2.Model.MenuItem item in menus.MenuList.Items)
                                {
                                    if (item.Name.Equals(Resource.Text.Menu.FileTransfer))
                                    {
                                        Navigate(new FileTransferPage());
                                        return;
                                    }
                                }
                                Navigate(new WaitForPairPage());
                            }
                        }
                    });
                });

            // 同意浏览
            msgDispatcher.Register<bool>(this,
                "BrowseAgreedToken",
                isAgreed =>
                {
                    // A false answer is dropped. A true one opens BrowsePage only if
                    // FileTransferPage is still current, so an answer that arrives after the user
                    // has moved on changes nothing.
                    if (isAgreed)
                    {
                        DispatcherHelper.CheckBeginInvokeOnUI(() =>
                        {
                            if (NavigationService.Content is FileTransferPage)
                            {
                                Navigate(new BrowsePage());
                            }
                        });
                    }
                });

            // 跳转到指定页面
            msgDispatcher.Register<Page>(this,
                "Navigate",
                page =>
                {
                    DispatcherHelper.CheckBeginInvokeOnUI(() =>
                    {
                        // A null page is ignored instead of being passed to Navigate.
                        if (page != null)
                        {
                            Navigate(page);
                        }
                    });
                });

            // 打开等待配对界面
            msgDispatcher.Register<string>(this,
                "WaitForPairToken",
                str =>
                {
                    DispatcherHelper.CheckBeginInvokeOnUI(() =>
                    {
                        Navigate(new WaitForPairPage());
                    });
                });

            // 热点数据流量过多
            msgDispatcher.Register<string>(this,
                "HotspotDataExceeds",
                str =>
                {
                    DispatcherHelper.CheckBeginInvokeOnUI(() =>
                    {
                        // The message string itself becomes the balloon text.
                        notifyIcon.ShowBalloonTip(10, "Notification", str, ToolTipIcon.Info);
                    });
                });

            // 断开连接
            msgDispatcher.Register<NotificationMessageAction<bool>>(this,
                "DisconnectToken",
                message =>
                {
                    // This handler shows its dialog on the calling thread. The callback runs only
                    // when the dialog returns true, so a cancelled dialog never answers the
                    // sender.
                    DisconnectDialog dialog = new DisconnectDialog();
                    dialog.Owner = this;
                    if (dialog.ShowDialog() == true)
                    {
                        message.Execute(dialog.IsRemoveTrustDevice);
                    }
                });

            // 连接确认
            msgDispatcher.Register<NotificationMessageAction<bool>>(this,
                "ConnectConfirmToken",
                message =>
                {
                    DispatcherHelper.CheckBeginInvokeOnUI(() =>
                    {
                        ConnectionRequestDialog dialog = new ConnectionRequestDialog();
                        // While the window is hidden in the tray it is not made the owner, and the
                        // dialog has no owner.
                        dialog.Owner = IsVisible ? this : null;
                        // The sender is read as a DeviceWapper; a sender of any other type leaves
                        // RequestDevice null.
                        dialog.RequestDevice = message.Sender as DeviceWapper;
                        // The callback always runs: it gets true for an accepted dialog and false
                        // when the dialog returns false or null.
                        message.Execute(dialog.ShowDialog() ?? false);
                    });
                });

            // 以太网断开的通知
            msgDispatcher.Register<NotificationMessageAction<bool>>(this,
                "NoNetworkAvailable",
                message =>
                {
                    DispatcherHelper.CheckBeginInvokeOnUI(() =>
                    {
                        NotificationDialog dialog = new NotificationDialog(Text.Common.NoHotspotNoLAN, DialogButtonType.OK);
                        dialog.Owner = IsVisible ? this : null;
                        // As with the connection request, a null dialog result is passed on as
                        // false.
                        message.Execute(dialog.ShowDialog() ?? false);
                    });
                });

            // 热点恢复失败
            msgDispatcher.Register<NotificationMessageAction<bool>>(this,
               "RecoverFailedToken",
               message =>
               {
                   DispatcherHelper.CheckBeginInvokeOnUI(() =>
                   {
                       RecoverFailedDialog dialog = new RecoverFailedDialog();
                       dialog.Owner = this;
                       // The dialog result is not passed on, and the message callback is never
                       // executed here.
                       dialog.ShowDialog();
                   });
               });

            // 拒绝连接
            msgDispatcher.Register<string>(this,
               "RefuseConnectToken",
               message =>
               {
                   DispatcherHelper.CheckBeginInvokeOnUI(() =>
                   {
                       // The string message is inserted into the localized ConnectionRefused text
                       // through string.Format.
                       NotificationDialog dialog = new NotificationDialog(string.Format(Text.Dialog.ConnectionRefused, message), DialogButtonType.OK);
                       dialog.Owner = this;
                       dialog.ShowDialog();
                   });
               });

            // 文件传输页预连接时间超时
            msgDispatcher.Register<string>(this,
               "BrowseConnectTimeOut",
               message =>
               {
                   DispatcherHelper.CheckBeginInvokeOnUI(() =>
                   {
                       if (NavigationService.Content is FileTransferPage)
                       {
                           FileTransferPage page = NavigationService.Content as FileTransferPage;
                           // The loading overlay is set to Hidden, not Collapsed, so the page
                           // keeps its layout space.
                           if (page.LoadingControl.Visibility == System.Windows.Visibility.Visible)
                           {
                               page.LoadingControl.Visibility = System.Windows.Visibility.Hidden;
                           }
                       }

                       // 弹出超时提示
                       NotificationDialog dialog = new NotificationDialog(Text.Dialog.BrowseTimeOutMessage, DialogButtonType.OK);
                       // The timeout dialog is shown whatever page is current, after any loading
                       // overlay has been hidden.
                       dialog.Owner = IsVisible ? this : null;
                       dialog.ShowDialog();
                   });
               });
        }

        /// <summary>
        /// 显示图标
        /// </summary>
        private void IconShow()
        {
            // 右键弹出退出菜单
            System.Windows.Forms.ContextMenu cm = new System.Windows.Forms.ContextMenu();
            // The tray menu holds only the Quit item, and its click runs the shutdown sequence in
            // OnNotifyIconRightClick.
            System.Windows.Forms.MenuItem menuItem = new System.Windows.Forms.MenuItem();
            menuItem.Text = Resource.Text.Menu.Quit;
            menuItem.Index = 0;
            menuItem.Click += OnNotifyIconRightClick;
            cm.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] { menuItem });

            // 显示托盘图标
            notifyIcon = new NotifyIcon();
            notifyIcon.Text = Text.Common.AppName;
            // The icon comes from a pack URI in the resource assembly. When no stream comes back,
            // the tray entry is still created, just without an icon.
            var iconStream = System.Windows.Application.GetResourceStream(new Uri("/Connect2.Resource;component/Images/logo.ico", UriKind.RelativeOrAbsolute));
            if (iconStream != null)
            {
                notifyIcon.Icon = new System.Drawing.Icon(iconStream.Stream);
            }

            // Double-clicking the icon restores the window, and clicking a balloon also opens
            // HotspotPage.
            notifyIcon.Visible = true;
            notifyIcon.ContextMenu = cm;
            notifyIcon.MouseDoubleClick += OnNotifyIconDoubleClick;
            notifyIcon.BalloonTipClicked += BalloonTipClicked;
        }

        // 弹出窗口点击事件
        private void BalloonTipClicked(object sender, EventArgs e)
        {
            // Unlike the double-click handler, this one also navigates to HotspotPage and
            // activates the window so it comes to the front.
            if (!IsVisible)
            {
                Visibility = System.Windows.Visibility.Visible;
            }
            ShowInTaskbar = true;
            WindowState = System.Windows.WindowState.Normal;
            Navigate(new HotspotPage());
            Activate();
        }

        /// <summary>
        /// 鼠标2击事件
        /// </summary>
        private void OnNotifyIconDoubleClick(object sender, EventArgs e)
        {
            // Restores the window from the tray or from minimized without changing the page or
            // activating the window.
            Visibility = System.Windows.Visibility.Visible;
            ShowInTaskbar = true;
            WindowState = System.Windows.WindowState.Normal;
        }

        /// <summary>
        /// 鼠标右键事件
        /// </summary>
        private void OnNotifyIconRightClick(object sender, EventArgs e)
        {
            // 关闭后台进程
            backgroundWorker.CancelAsync();

            // Wakes the listener thread so that it sees the cancellation and ends.
            using (Semaphore activateSemaphore = Semaphore.OpenExisting("WMActiviteSemaphore"))
            {
                activateSemaphore.Release();
            }

            // 设置需要关闭的标志
            bNeedClose = true;

            // 关闭托盘按钮
            notifyIcon.Visible = false;
            // Hiding and then disposing the icon removes it from the tray.
            notifyIcon.Dispose();

            // The order matters: the worker is cancelled and woken first, and bNeedClose is set
            // before Close, so MainWindow_Closing lets this close go through instead of hiding the
            // window.
            Close();
        }

        /// <summary>
        /// 窗体已经显示
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // 加载托盘图标
            IconShow();

            // 启动后台进程
            backgroundWorker = new BackgroundWorker();
            // Cancellation is checked only between waits. A worker blocked in WaitOne stays
            // blocked until the semaphore is signalled, which Quit does.
            backgroundWorker.WorkerSupportsCancellation = true;
            // The worker body runs on a background thread, so it reaches the window only through
            // the UI dispatcher.
            backgroundWorker.DoWork += (sender1, args) =>
            {
                BackgroundWorker worker = sender1 as BackgroundWorker;
                // Each signal on the named semaphore brings this window back. OpenExisting throws
                // if no semaphore with that name exists, so it must be created before the window
                // loads. The handle is opened once and closed when the worker ends.
                Semaphore activateSemaphore = Semaphore.OpenExisting("WMActiviteSemaphore");
                // worker is null only if the sender is not a BackgroundWorker. In that case the
                // loop never runs and the handle is closed at once.
                while (worker != null && !worker.CancellationPending)
                {
                    // 监听信号
                    activateSemaphore.WaitOne();
                    // Quit signals the semaphore after cancelling; the window is not brought back.
                    if (worker.CancellationPending)
                    {
                        break;
                    }
                    // 线程同步拉起窗口
                    DispatcherHelper.CheckBeginInvokeOnUI(new Action(() =>
                    {
                        // A signal does nothing while the window is visible and not minimized.
                        // Otherwise the window is made visible, restored to Normal and put back in
                        // the taskbar.
                        if (Visibility != System.Windows.Visibility.Visible || WindowState == System.Windows.WindowState.Minimized)
                        {
                            if (!IsVisible)
                            {
                                Visibility = System.Windows.Visibility.Visible;
                            }

                            WindowState = System.Windows.WindowState.Normal;
                            ShowInTaskbar = true;
                        }
                    }));
                }
                // Releases this thread's semaphore handle once the loop has ended through
                // cancellation.
                activateSemaphore.Close();
            };
            // RunWorkerAsync starts the loop on a background thread and returns at once.
            backgroundWorker.RunWorkerAsync();
        }

        /// <summary>
        /// 关闭事件
        /// </summary>
        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            // Every close attempt except the one Quit makes becomes hiding. For example, the
            // title-bar close button sets Collapsed and removes the taskbar entry, while the
            // process keeps running behind the tray icon.
            if (bNeedClose == false)
            {
                e.Cancel = true;
                Visibility = System.Windows.Visibility.Collapsed;
                ShowInTaskbar = false;
            }
        }
    }
}
