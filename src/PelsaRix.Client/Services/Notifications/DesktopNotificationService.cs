using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Forms;
using PelsaRix.Client.Helper;
using Application = System.Windows.Application;
using Icon = System.Drawing.Icon;
using SystemIcons = System.Drawing.SystemIcons;

namespace PelsaRix.Client.Services.Notifications
{
    /// <summary>
    /// سرویس نمایش Notification روی دسکتاپ.
    /// </summary>
    public class DesktopNotificationService : IDisposable
    {
        private NotifyIcon? _notifyIcon;
        /// <summary>
        /// This is overwritten on every ShowNotification, and a call without an id clears it.
        /// </summary>
        private int? _lastNotificationTicketId;
        private bool _isDisposed;

        /// <summary>
        /// سازنده سرویس Notification.
        /// </summary>
        public DesktopNotificationService()
        {
            InitializeNotifyIcon();
        }

        /// <summary>
        /// مقداردهی اولیه NotifyIcon برای System Tray.
        /// </summary>
        private void InitializeNotifyIcon()
        {
            try
            {
                _notifyIcon = new NotifyIcon
                {
                    Icon = ResolveAppIcon(),
                    Visible = true
                };

                _notifyIcon.BalloonTipClicked += OnBalloonTipClicked;
            }
            catch (Exception ex)
            {
                // If creation fails, _notifyIcon stays null and every later ShowNotification
                // returns without showing anything.
                AppLogger.LogError("DesktopNotificationService.InitializeNotifyIcon", ex);
            }
        }

        /// <summary>
        /// نمایش Notification روی دسکتاپ.
        /// </summary>
        /// <param name="title">عنوان Notification.</param>
        /// <param name="message">متن Notification.</param>
        /// <param name="ticketId">شناسه تیکت مرتبط (اختیاری برای هدایت کلیک).</param>
        public void ShowNotification(string title, string message, int? ticketId = null)
        {
            if (_isDisposed || _notifyIcon == null)
                return;

            // Failures are logged and swallowed, so a broken notification never reaches the
            // caller.
            try
            {
                _lastNotificationTicketId = ticketId;
                _notifyIcon.ShowBalloonTip(5000, title, message, ToolTipIcon.Info);
            }
            catch (Exception ex)
            {
                AppLogger.LogError("DesktopNotificationService.ShowNotification", ex);
            }
        }

        /// <summary>
        /// رویداد کلیک روی Notification.
        /// </summary>
        private void OnBalloonTipClicked(object? sender, EventArgs e)
        {
            try
            {
                // باز کردن پنجره اصلی برنامه
                var dispatcher = Application.Current?.Dispatcher;
                // Without a running WPF application, the click is ignored.
                if (dispatcher == null)
                    return;

                // Window and navigation work is marshalled onto the WPF dispatcher. The returned
                // operation is not awaited, so exceptions inside the lambda are not caught by the
                // catch below.
                _ = dispatcher.InvokeAsync(() =>
                {
                    var mainWindow = Application.Current?.MainWindow;
                    if (mainWindow != null)
                    {
                        // The window is restored from minimized first, so the Show and Activate
                        // calls bring up a visible window.
                        if (mainWindow.WindowState == WindowState.Minimized)
                            mainWindow.WindowState = WindowState.Normal;

                        mainWindow.Show();
                        mainWindow.Activate();
                        mainWindow.Focus();
                    }

                    // هدایت به صفحه جزئیات تیکت یا لیست تیکت‌ها
                    if (_lastNotificationTicketId.HasValue)
                    {
                        NavigationService.Instance.NavigateTo(ViewKeys.TicketDetail, _lastNotificationTicketId.Value);
                    }
                    else
                    {
                        NavigationService.Instance.NavigateTo(ViewKeys.TicketList, null);
                    }
                });
            }
            catch (Exception ex)
            {
                AppLogger.LogError("DesktopNotificationService.OnBalloonTipClicked", ex);
            }
        }

        /// <summary>
        /// شناسایی آیکون برنامه با چند منبع برای جلوگیری از کرش در محیط‌های مختلف.
        /// </summary>
        private static Icon ResolveAppIcon()
        {
            try
            {
                // مسیر اصلی: Entry assembly
                var entryLocation = Assembly.GetEntryAssembly()?.Location;
                // GetEntryAssembly can return null in some hosts, so the process's main module
                // path is the second source.
                if (entryLocation == null)
                    entryLocation = Process.GetCurrentProcess().MainModule?.FileName;

                if (!string.IsNullOrEmpty(entryLocation) && File.Exists(entryLocation))
                {
                    var icon = Icon.ExtractAssociatedIcon(entryLocation);
                    if (icon != null)
                        return icon;
                }
            }
            catch
            {
                // اگر اجراپذیر پیدا نشود به مسیرهای جایگزین می‌رویم.
            }

            try
            {
                // مسیر جایگزین: فایل icon داخل resources
                var streamInfo = Application.GetResourceStream(new Uri("pack://application:,,,/PelsaRix.Client;component/images/ico.ico"));
                if (streamInfo?.Stream != null)
                    return new Icon(streamInfo.Stream);
            }
            catch
            {
                // اگر باز هم موفق نشد از آیکون عمومی سیستم استفاده می‌کنیم.
            }

            // This is the last fallback, so the method always returns an icon instead of throwing.
            return SystemIcons.Application;
        }

        /// <summary>
        /// دفع سرویس Notification.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
                return;

            // The flag is set before cleanup, so a repeated Dispose, or a ShowNotification during
            // cleanup, returns early.
            _isDisposed = true;

            if (_notifyIcon != null)
            {
                try
                {
                    // Hiding the icon first removes it from the tray immediately, rather than
                    // leaving a stale icon until the mouse passes over it.
                    _notifyIcon.Visible = false;
                    // Unsubscribing drops the icon's reference back to this service before the
                    // icon is disposed.
                    _notifyIcon.BalloonTipClicked -= OnBalloonTipClicked;
                    _notifyIcon.Dispose();
                }
                catch
                {
                    // در صورت بروز خطا، نادیده گرفته می‌شود.
                }
                finally
                {
                    _notifyIcon = null;
                }
            }
        }
    }
}
