/*
 * Runs one tray instance per user. Startup claims a named mutex, and a later launch under the same
 * user sets a named event so the first instance shows its settings window, then quits. A
 * pool-thread loop polls once per second and hands each report to the dispatcher, where
 * OnStatusChanged drives balloon tips, toasts and the help window. The mode and settings fields
 * are shared between the poller and the UI thread through Volatile and Interlocked. Exit cancels
 * the shared token before shutdown so pending update checks and window requests stop.
 */
using AutoUpdaterDotNET;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using WpfApp = System.Windows.Application;

namespace App.Icons
{
    public sealed partial class TrayApplication : WpfApp
    {
        /// <summary>
        /// Named after the user; ownsMutex is true only when this process created it, which decides
        /// both whether startup continues and whether OnExit may release it.
        /// </summary>
        private Mutex? singleInstanceMutex;
        private bool ownsMutex;
        /// <summary>
        /// Auto-reset event named from the mutex name plus a suffix; a second launch sets it to ask
        /// this instance to show its settings window.
        /// </summary>
        private EventWaitHandle? raiseHandle;
        private RegisteredWaitHandle? raiseHandleRegistration;
        private NotifyIcon? trayIcon;
        private ContextMenuStrip? trayMenu;
        private ToolStripItem? openMenuItem;
        private ToolStripItem? exitMenuItem;
        private Icon? trayIconImage;
        private SettingsWindow? mainWindow;
        private string? settingsError;
        private AppNotificationManager? notificationManager;
        /// <summary>
        /// The module already announced by the expiry balloon, so the one-second poll does not
        /// repeat the balloon for the same module.
        /// </summary>
        private ModuleKey? notifiedModule;
        private Window? helpWindow;
        private bool showingHelp;
        /// <summary>
        /// Holds a DisplayMode as an int so Interlocked and Volatile can be used from both the
        /// poller thread and the UI thread.
        /// </summary>
        private int mode;
        private bool isCheckingForUpdates;
        private bool showUpdateMessages;
        /// <summary>
        /// Limits the error balloon to once per stretch of error reports; a report with a module or
        /// IsAttached() re-arms it.
        /// </summary>
        private bool errorBalloonShown;
        private FMEasyMode.Settings settings = new(30, true, true, true, true);
        private readonly CancellationTokenSource cancellation = new();
        /// <summary>
        /// Last report received, kept so a settings window created later shows it at once.
        /// </summary>
        private StatusReport lastStatus = new((MessageKey)StringTable.fb(-11766613), null, null, false, false, false, null);

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            string mutexName = StringTable.fb(-11766452) + Environment.UserName;
            // ownsMutex comes back false when another process under the same user name already
            // created the mutex, so this launch takes the branch below.
            singleInstanceMutex = new Mutex(true, mutexName, out ownsMutex);
            raiseHandle = new EventWaitHandle(false, EventResetMode.AutoReset, mutexName + StringTable.fb(-11766422));
            if (!ownsMutex)
            {
                if (!e.Args.Contains(StringTable.fb(-11766502))) raiseHandle.Set();
                Shutdown();
                return;
            }

            (settings, settingsError) = FMEasyMode.Settings.Load();
            Localizer.LoadSavedLanguage();

            using Stream iconStream = GetResourceStream(new Uri(StringTable.fb(-11766505))).Stream;
            using Icon icon = new(iconStream);
            // The icon and its stream are disposed when the method ends, so a clone is kept for
            // the tray and disposed in OnExit.
            trayIconImage = (Icon)icon.Clone();
            trayMenu = new ContextMenuStrip();
            openMenuItem = trayMenu.Items.Add(string.Empty, null, OpenMenuItem_Click);
            exitMenuItem = trayMenu.Items.Add(string.Empty, null, ExitMenuItem_Click);
            // Must run after both menu items exist, because UpdateMenuText dereferences them with
            // !.
            UpdateMenuText();
            trayIcon = new NotifyIcon
            {
                Icon = trayIconImage,
                Text = StringTable.fb(-11766310),
                ContextMenuStrip = trayMenu,
                Visible = true
            };
            trayIcon.MouseDoubleClick += TrayIcon_MouseDoubleClick;
            trayIcon.BalloonTipClicked += TrayIcon_BalloonTipClicked;
            RegisterNotifications();
            // A timeout of -1 with executeOnlyOnce false makes the callback run on a pool thread
            // each time the event is set, not just the first time.
            raiseHandleRegistration = ThreadPool.RegisterWaitForSingleObject(raiseHandle, RaiseHandle_Signaled, null, -1, false);

            if (ActivationService.oc())
            {
                // Setting Starting first lets RefreshModeAsync replace only this value; when oc()
                // is false, mode keeps its default.
                mode = (int)DisplayMode.Starting;
                _ = RefreshModeAsync();
            }

            if (!e.Args.Contains(StringTable.fb(-11766502))) ShowSettingsWindow();

            // Polling runs on the thread pool, and the startup update check is not awaited, so
            // OnStartup returns at once.
            Task.Run(RunStatusPolling);
            _ = CheckForUpdatesAsync(false);
        }

        private async Task PollStatusAsync(CancellationToken cancellationToken)
        {
            using StatusPoller poller = new();
            using PeriodicTimer timer = new(TimeSpan.FromSeconds(1));
            // The do-while polls once immediately, then after each tick; cancelling the token
            // makes the wait throw, and the filter swallows only that cancellation.
            try
            {
                do
                {
                    // ReadSettings and ReadMode are passed as delegates, so each poll reads the
                    // latest fields rather than values captured at start.
                    StatusReport status = poller.Poll(ReadSettings, ReadMode, cancellationToken);
                    // Awaiting the dispatcher means a report is fully handled on the UI thread
                    // before the loop waits for the next tick.
                    await Dispatcher.InvokeAsync(() => OnStatusChanged(status));
                }
                while (await timer.WaitForNextTickAsync(cancellationToken));
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
        }

        private void OnStatusChanged(StatusReport report)
        {
            lastStatus = report;
            mainWindow?.ShowStatus(report);

            if (report.IsError() && !errorBalloonShown)
            {
                errorBalloonShown = true;
                trayIcon?.ShowBalloonTip(
                    7000,
                    report.Status.Text(),
                    Localizer.Translate(StringTable.fb(-11766327)),
                    ToolTipIcon.Warning);
            }
            else if (report.Module().HasValue || report.IsAttached())
            {
                errorBalloonShown = false;
            }

            // An expired-module report returns early, skipping the help-window close and the toast
            // below while the module stays expired.
            if (report.IsExpired() && report.Module() is { } module)
            {
                if (notifiedModule != module)
                {
                    notifiedModule = module;
                    trayIcon?.ShowBalloonTip(7000, StringTable.fb(-11766310), ExpiryConfig.ExpiryNotice.Text(), ToolTipIcon.Warning);
                    // Skipped while ShowModeHelp is running, so the help window is not reopened
                    // during that flow.
                    if (!showingHelp) ShowHelpWindow();
                }
                return;
            }

            if (report.Module().HasValue || report.IsAttached())
            {
                notifiedModule = null;
                // Closing raises HelpWindow_Closed, which clears helpWindow.
                helpWindow?.Close();
            }

            if (report.Notification() is { } message) ShowNotification(message.Text());
        }

        private void RegisterNotifications()
        {
            try
            {
                // When unsupported, notificationManager stays null and ShowNotification falls back
                // to a balloon tip.
                WindowsAppRuntimeLoader.WindowsAppRuntime_EnsureIsLoaded();
                if (!AppNotificationManager.IsSupported()) return;

                AppNotificationManager manager = AppNotificationManager.Default;
                // The handler is attached before Register and detached if Register throws; the
                // rethrow reaches the outer filter, which swallows only the listed notification
                // exceptions.
                manager.NotificationInvoked += NotificationManager_NotificationInvoked;
                try
                {
                    manager.Register();
                    notificationManager = manager;
                }
                catch
                {
                    manager.NotificationInvoked -= NotificationManager_NotificationInvoked;
                    throw;
                }
            }
            catch (Exception exception) when (IsNotificationException(exception))
            {
            }
        }

        private void NotificationManager_NotificationInvoked(
            AppNotificationManager sender,
            AppNotificationActivatedEventArgs args)
        {
            // Posted to the dispatcher so the window is created on the UI thread whichever thread
            // raises the event.
            Dispatcher.BeginInvoke(ShowSettingsWindow);
        }

        private void ShowNotification(string message)
        {
            AppNotificationManager? manager = notificationManager;
            if (manager is not null)
            {
                try
                {
                    manager.Show(
                        new AppNotificationBuilder()
                            .AddText(StringTable.fb(-11766310))
                            .AddText(message)
                            .BuildNotification());
                    return;
                }
                catch (Exception exception) when (IsNotificationException(exception))
                {
                }
            }

            // Used when no manager registered or when Show threw one of the listed exceptions.
            trayIcon?.ShowBalloonTip(5000, StringTable.fb(-11766310), message, ToolTipIcon.Info);
        }

        /// <summary>
        /// These exception types mean notifications are unavailable and the caller carries on; any
        /// other type propagates.
        /// </summary>
        private static bool IsNotificationException(Exception exception)
        {
            return exception is COMException
                or UnauthorizedAccessException
                or InvalidOperationException
                or TypeLoadException
                or NotSupportedException;
        }

        private DisplayMode ReadMode()
        {
            // Volatile because the poller thread calls this while the UI thread writes mode.
            return (DisplayMode)Volatile.Read(ref mode);
        }

        private async Task RefreshModeAsync()
        {
            bool active = false;
            try
            {
                // Any failure other than running out of memory leaves active false, so the mode
                // becomes Disabled.
                active = await ActivationService.VerifyAsync();
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
            }

            // Replaces mode only while it is still Starting. For example, if OnHelpCompleted wrote
            // Active before VerifyAsync() returned false, mode stays Active instead of Disabled.
            Interlocked.CompareExchange(
                ref mode,
                active ? (int)DisplayMode.Active : (int)DisplayMode.Disabled,
                (int)DisplayMode.Starting);
            mainWindow?.ShowMode(ReadMode());
        }

        private void ShowHelpWindow()
        {
            helpWindow?.Close();
            // The settings window is passed only while visible, otherwise null.
            Window window = HelpService.CreateExpiredHelp(mainWindow?.IsVisible == true ? mainWindow : null, ShowModeHelp);
            helpWindow = window;
            window.Closed += HelpWindow_Closed;
            window.Show();
            window.Activate();
        }

        private void ShowModeHelp()
        {
            // Guards against reentry; the finally clears the flag even if HelpService.ShowModeDialog
            // throws.
            if (showingHelp) return;
            ShowSettingsWindow();
            // ShowSettingsWindow returns early once exit has begun, leaving mainWindow null.
            if (mainWindow is null) return;

            showingHelp = true;
            try
            {
                HelpService.ShowModeDialog(mainWindow, ReadMode(), OnHelpCompleted);
            }
            finally
            {
                showingHelp = false;
            }
        }

        private void ShowSettingsWindow()
        {
            // No window is created or shown once exit has started.
            if (cancellation.IsCancellationRequested) return;

            if (mainWindow is null)
            {
                bool autoStart = false;
                try
                {
                    autoStart = AutoStartManager.IsEnabled();
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SecurityException)
                {
                    // ??= keeps an error already reported by Settings.Load instead of replacing
                    // it.
                    settingsError ??= StringTable.fb(-11766362);
                }

                mainWindow = new SettingsWindow(
                    settings,
                    autoStart,
                    SaveSettings,
                    SetAutoStart,
                    UpdateMenuText,
                    ShowModeHelp,
                    CheckForUpdatesNow,
                    settingsError);
                MainWindow = mainWindow;
                // A new window starts with the last poll report and the current mode, not blank.
                mainWindow.ShowStatus(lastStatus);
                mainWindow.ShowMode(ReadMode());
            }

            mainWindow.ShowWindow();
        }

        private async Task CheckForUpdatesAsync(bool forced)
        {
            if (cancellation.IsCancellationRequested) return;

            // A forced request sets the flag even when a check is already running. For example, if
            // the user asks during the startup check, this call returns at the isCheckingForUpdates
            // check and the running check shows its result.
            showUpdateMessages |= forced;
            if (forced) mainWindow?.ShowNotice((MessageKey)StringTable.fb(-11766690));

            if (isCheckingForUpdates) return;
            isCheckingForUpdates = true;
            try
            {
                UpdateInfoEventArgs? info = await UpdateChecker.CheckAsync(cancellation.Token);
                // Exit may have begun during the await, so no result is acted on.
                if (cancellation.IsCancellationRequested) return;

                if (info is { IsUpdateAvailable: true })
                {
                    // When the overload taking info returns true, the application exits.
                    if (UpdateChecker.StartUpdate(info))
                    {
                        Exit();
                    }
                    else if (showUpdateMessages)
                    {
                        mainWindow?.ShowNotice((MessageKey)StringTable.fb(-11766685));
                    }
                }
                else if (showUpdateMessages)
                {
                    // A null info and an info reporting no update lead to different message keys.
                    mainWindow?.ShowNotice((MessageKey)(info is null
                        ? StringTable.fb(-11766572)
                        : StringTable.fb(-11766734)));
                }
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                if (showUpdateMessages && !cancellation.IsCancellationRequested)
                {
                    mainWindow?.ShowNotice((MessageKey)StringTable.fb(-11766558));
                }
            }
            finally
            {
                // Both flags are cleared, so the next unforced check stays silent.
                isCheckingForUpdates = false;
                showUpdateMessages = false;
            }
        }

        private void UpdateMenuText()
        {
            openMenuItem!.Text = Localizer.Translate(StringTable.fb(-11766165));
            exitMenuItem!.Text = Localizer.Translate(StringTable.fb(-11766242));
        }

        private MessageKey? SaveSettings(FMEasyMode.Settings newSettings)
        {
            try
            {
                newSettings.Save();
                // The new settings are published only after Save succeeds, so the poller never
                // reads settings that failed to save; null means success.
                Volatile.Write(ref settings, newSettings);
                settingsError = null;
                return null;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return (MessageKey)StringTable.fb(-11766258);
            }
        }

        private static MessageKey? SetAutoStart(bool enabled)
        {
            try
            {
                AutoStartManager.SetEnabled(enabled);
                return null;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SecurityException)
            {
                // Returns a message key for the caller to show instead of throwing.
                return (MessageKey)StringTable.fb(-11766052);
            }
        }

        private void Exit()
        {
            // Cancelling before Shutdown makes pending update checks and queued ShowSettingsWindow
            // calls stop; OnExit cancels again, which has no further effect.
            cancellation.Cancel();
            Shutdown();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            cancellation.Cancel();
            // Unregistered before raiseHandle is disposed below, so the pool callback no longer
            // waits on the handle.
            raiseHandleRegistration?.Unregister(null);

            AppNotificationManager? manager = notificationManager;
            if (manager is not null)
            {
                manager.NotificationInvoked -= NotificationManager_NotificationInvoked;
                try
                {
                    manager.Unregister();
                }
                catch (Exception exception) when (IsNotificationException(exception))
                {
                }
            }

            trayIcon?.Dispose();
            trayMenu?.Dispose();
            trayIconImage?.Dispose();
            raiseHandle?.Dispose();

            // Only the creating process owns the mutex; ReleaseMutex on a mutex the thread does
            // not own throws.
            if (ownsMutex) singleInstanceMutex?.ReleaseMutex();
            singleInstanceMutex?.Dispose();
            base.OnExit(e);
        }

        private void OpenMenuItem_Click(object? sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(ShowSettingsWindow);
        }

        private void ExitMenuItem_Click(object? sender, EventArgs e)
        {
            Exit();
        }

        private void TrayIcon_MouseDoubleClick(object? sender, MouseEventArgs e)
        {
            // Only a left-button double-click opens the window.
            if (e.Button == MouseButtons.Left) ShowSettingsWindow();
        }

        private void TrayIcon_BalloonTipClicked(object? sender, EventArgs e)
        {
            ShowSettingsWindow();
        }

        private void RaiseHandle_Signaled(object? state, bool timedOut)
        {
            // Runs on a pool thread, so the window request is posted to the dispatcher.
            Dispatcher.BeginInvoke(ShowSettingsWindow);
        }

        private Task RunStatusPolling()
        {
            return PollStatusAsync(cancellation.Token);
        }

        private FMEasyMode.Settings ReadSettings()
        {
            return Volatile.Read(ref settings);
        }

        private void HelpWindow_Closed(object? sender, EventArgs e)
        {
            helpWindow = null;
        }

        private void OnHelpCompleted()
        {
            // Written unconditionally, replacing any mode, including one RefreshModeAsync has not
            // yet resolved.
            Volatile.Write(ref mode, (int)DisplayMode.Active);
            mainWindow!.ShowMode(DisplayMode.Active);
            helpWindow?.Close();
        }

        private Task CheckForUpdatesNow()
        {
            return CheckForUpdatesAsync(true);
        }
    }
}
