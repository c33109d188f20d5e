/*
 * Runs the tray application and makes sure only one copy of it runs. Startup takes a named mutex;
 * a second launch sends a wake signal over a named pipe and quits, while the first launch keeps
 * listening on that pipe. It then builds the flyout, tray icon, a hidden window for clipboard and
 * hotkey messages, and the folder watchers. Events from TriageEngine, PhotoRackManager, the pipe
 * and the update check are sent back to the UI thread with Dispatcher.BeginInvoke. OnExit undoes
 * the startup steps in close to reverse order.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using H.NotifyIcon;
using EltaZa.Core.Services;
using EltaZa.Windows.Services;
using EltaZa.Windows.Views;

namespace EltaZa.Windows;

/// <summary>
/// EltaZa for Windows — native WPF tray app:
///  - Tray icon with context menu (Open Clothes Rack, Open Studio, Open Downloads, Settings, Quit).
///  - Clothes Rack flyout shown near the tray.
///  - File watchers on the watched folders (Downloads, Screenshots and any custom folders).
///  - Global hotkey Ctrl+Alt+S showing/hiding the rack.
///  - Single instance: a second launch wakes the running one.
/// </summary>
public partial class App : System.Windows.Application
{
    /// <summary>
    /// RegisterHotKey, WndProc and UnregisterHotKey all use this id, so the three must agree.
    /// </summary>
    private const int HotkeyToggleRackId = 9001;
    private const uint VkS = 0x53;
    /// <summary>
    /// The "Local\" prefix scopes the mutex to the current Windows session.
    /// </summary>
    private const string SingleInstanceMutexName = "Local\\EltaZaWindowsSingleInstance";
    /// <summary>
    /// The listener in StartWakePipeListener and the client in SignalExistingInstance must use the
    /// same name.
    /// </summary>
    private const string WakePipeName = "EltaZaWindowsWakePipe";

    private Mutex? _singleInstanceMutex;
    private CancellationTokenSource? _pipeCts;
    private TaskbarIcon? _trayIcon;
    private TrayFlyoutWindow? _flyout;
    private StudioWindow? _studio;
    private SettingsWindow? _settings;
    private WindowsDirectoryWatcher? _watcher;
    private ScreenshotCopyService? _screenshotService;
    private HwndSource? _messageWindow;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Single instance: if another EltaZa is already running, signal it and exit.
        _singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out bool createdNew);
        // The mutex is created already owned, so createdNew is false only when another process
        // already holds the name.
        if (!createdNew)
        {
            SignalExistingInstance();
            Shutdown();
            // Shutdown does not end OnStartup, so this return keeps the losing instance from
            // building the tray, hotkey and watchers.
            return;
        }
        // The listener starts before _flyout exists, so a wake that arrives in that gap reaches a
        // null _flyout and is ignored.
        StartWakePipeListener();

        _flyout = new TrayFlyoutWindow();
        _flyout.OpenStudioRequested += OpenStudio;
        _flyout.OpenSettingsRequested += OpenSettings;

        InitializeTrayIcon();
        InitializeMessageWindow();
        // Clipboard messages that arrive before this point find _screenshotService null and are
        // dropped by the null-conditional call.
        StartWatchers();

        // Run scheduled clean in background
        TriageEngine.Shared.RunScheduledCleanIfDue();
        // Both handlers go through BeginInvoke, so the flyout and tray are touched on the UI
        // thread whatever thread raises the event.
        PhotoRackManager.Shared.ScreenshotAutoPopRequested += () => Dispatcher.BeginInvoke(new Action(() =>
        {
            _flyout?.ShowNearTray();
        }));
        TriageEngine.Shared.NotificationRequested += (title, body) => Dispatcher.BeginInvoke(new Action(() =>
        {
            _trayIcon?.ShowNotification(title, body);
        }));

        // Show rack on launch
        _flyout.ShowNearTray();
        _trayIcon?.ShowNotification("EltaZa is running", "Click the tray icon or press Ctrl+Alt+S anytime to open the Clothes Rack.");

        // Check for updates in background on launch
        _ = Task.Run(async () =>
        {
            // ConfigureAwait(false) resumes on a pool thread, which is why the UI work below is
            // dispatched.
            var updateResult = await UpdateReceiverService.Shared.CheckForUpdatesAsync().ConfigureAwait(false);
            if (updateResult.UpdateAvailable)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    _flyout?.ShowUpdateAvailable(updateResult);
                    _trayIcon?.ShowNotification("EltaZa Update Available", $"Version {updateResult.RemoteVersion} is ready to install.");
                }));
            }
        });
    }

    private void InitializeTrayIcon()
    {
        var menu = new ContextMenu();

        var openRackItem = new MenuItem { Header = "Open Clothes Rack (Ctrl+Alt+S)" };
        openRackItem.Click += (_, _) => _flyout?.ShowNearTray();
        menu.Items.Add(openRackItem);

        var openStudioItem = new MenuItem { Header = "✨ Magic Rename, EXIF & Takeout Studio" };
        openStudioItem.Click += (_, _) => OpenStudio(StudioTab.MagicRename);
        menu.Items.Add(openStudioItem);

        var exploreItem = new MenuItem { Header = "📁 Open Downloads in Windows Explorer" };
        exploreItem.Click += (_, _) => Win32Interop.OpenInWindowsExplorer(KnownFolders.Downloads);
        menu.Items.Add(exploreItem);

        var settingsItem = new MenuItem { Header = "⚙ Settings..." };
        settingsItem.Click += (_, _) => OpenSettings();
        menu.Items.Add(settingsItem);

        menu.Items.Add(new Separator());

        var quitItem = new MenuItem { Header = "Quit EltaZa" };
        quitItem.Click += (_, _) => Shutdown();
        menu.Items.Add(quitItem);

        // Load tray icon from the bundled .ico resource.
        System.Windows.Media.ImageSource? iconSource = null;
        try
        {
            iconSource = new System.Windows.Media.Imaging.BitmapImage(
                new Uri("pack://application:,,,/Resources/EltaZa.ico", UriKind.Absolute));
        }
        catch { }

        // If the icon resource failed to load, iconSource is null and the tray icon is still
        // created, just without an image.
        _trayIcon = new TaskbarIcon
        {
            ToolTipText = "EltaZa (Alpha) — Watching Downloads & Screenshots",
            IconSource = iconSource,
            ContextMenu = menu
        };

        _trayIcon.TrayLeftMouseUp += (_, _) => ToggleFlyout();
        // The TaskbarIcon is built in code rather than placed in a window, so it is created
        // explicitly here.
        _trayIcon.ForceCreate(false);
    }

    private void InitializeMessageWindow()
    {
        // This zero-size window is never shown and exists only as a handle that receives clipboard
        // and hotkey messages through WndProc.
        var parameters = new HwndSourceParameters("EltaZaMessageSink")
        {
            Width = 0,
            Height = 0,
            WindowStyle = 0 // WS_OVERLAPPED hidden
        };
        _messageWindow = new HwndSource(parameters);
        _messageWindow.AddHook(WndProc);

        // Registers the handle so Windows posts WM_CLIPBOARDUPDATE whenever the clipboard changes.
        Win32Interop.AddClipboardFormatListener(_messageWindow.Handle);

        if (AppSettings.Shared.GlobalHotkeyEnabled)
        {
            // MOD_CONTROL | MOD_ALT | MOD_NOREPEAT
            Win32Interop.RegisterHotKey(_messageWindow.Handle, HotkeyToggleRackId, 0x4003u, VkS);
        }
    }

    /// <summary>
    /// Only two messages are handled: clipboard changes go to the screenshot service, and the
    /// hotkey with this app's id toggles the flyout.
    /// </summary>
    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == Win32Interop.WM_CLIPBOARDUPDATE)
        {
            _screenshotService?.HandleClipboardUpdate();
        }
        else if (msg == Win32Interop.WM_HOTKEY && wParam.ToInt32() == HotkeyToggleRackId)
        {
            ToggleFlyout();
            handled = true;
        }
        // handled stays false for clipboard updates, so those messages still get default
        // processing.
        return IntPtr.Zero;
    }

    private void StartWatchers()
    {
        var folders = KnownFolders.GetWatchedFolders(AppSettings.Shared.CustomWatchedFolders);

        _screenshotService = new ScreenshotCopyService(KnownFolders.Screenshots);

        // The callback runs for each file event: the screenshot service gets the first chance,
        // with triage passed in as a callback, and plain triage runs only when Consider returns
        // false.
        _watcher = new WindowsDirectoryWatcher(folders, (filePath, isNewFile) =>
        {
            // First try screenshot copy to Clipboard Rack
            if (!_screenshotService.Consider(filePath, isNewFile, () => TriageEngine.Shared.ProcessFile(filePath)))
            {
                // If not a screenshot or screenshot copy disabled, triage normally
                if (File.Exists(filePath))
                {
                    // The File.Exists check skips files that were removed or renamed between the
                    // event and this callback.
                    TriageEngine.Shared.ProcessFile(filePath);
                }
            }
        });
        _watcher.Start();
    }

    private void ToggleFlyout()
    {
        if (_flyout == null) return;

        if (_flyout.IsVisible)
        {
            _flyout.Hide();
        }
        else
        {
            _flyout.ShowNearTray();
        }
    }

    private void OpenStudio(StudioTab initialTab = StudioTab.MagicRename)
    {
        try
        {
            // A closed window reports IsLoaded false, so it is replaced by a new one; an open one
            // is reused and switched to the requested tab.
            if (_studio == null || !_studio.IsLoaded)
            {
                _studio = new StudioWindow(initialTab);
            }
            else
            {
                _studio.SelectTab(initialTab);
            }
            _studio.Show();
            _studio.Activate();
        }
        catch (Exception ex)
        {
            // Errors are shown in a message box so a failing window does not bring down the tray
            // app.
            System.Windows.MessageBox.Show($"Could not open EltaZa Studio:\n{ex.Message}", "EltaZa", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OpenSettings()
    {
        try
        {
            // Uses the same reuse rule as OpenStudio, without a tab.
            if (_settings == null || !_settings.IsLoaded)
            {
                _settings = new SettingsWindow();
            }
            _settings.Show();
            _settings.Activate();
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show($"Could not open Settings:\n{ex.Message}", "EltaZa", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // Single-instance wake: a second launch connects to this pipe and is told to show the rack.
    private void StartWakePipeListener()
    {
        // OnExit cancels this token, which ends the wait and the loop.
        _pipeCts = new CancellationTokenSource();
        var token = _pipeCts.Token;
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Only one server instance is allowed, and the using statement disposes it at
                    // the end of each pass, so each wake gets a fresh server.
                    using var server = new NamedPipeServerStream(WakePipeName, PipeDirection.In, 1,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    await server.WaitForConnectionAsync(token).ConfigureAwait(false);
                    // The connection alone wakes the rack; the byte the client writes is never
                    // read.
                    Dispatcher.BeginInvoke(new Action(() => _flyout?.ShowNearTray()));
                }
                catch (OperationCanceledException) { break; }
                catch
                {
                    // Pipe glitch (e.g. starved of a server instance): back off briefly and re-listen.
                    try { await Task.Delay(250, token).ConfigureAwait(false); } catch { break; }
                }
            }
        }, token);
    }

    // Runs in the second (losing) instance before it exits: asks the first instance to come forward.
    private static void SignalExistingInstance()
    {
        try
        {
            using var client = new NamedPipeClientStream(".", WakePipeName, PipeDirection.Out);
            // If no server accepts within 300 ms this throws, and the catch below absorbs it.
            client.Connect(300);
            client.WriteByte(1);
            client.Flush();
        }
        catch { /* nobody listening — instance was already exiting */ }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Cancelling first stops the pipe listener before other resources are released.
        _pipeCts?.Cancel();
        _watcher?.Dispose();
        if (_messageWindow != null)
        {
            // The listener and hotkey are removed while the handle is still valid, before the
            // window is disposed.
            Win32Interop.RemoveClipboardFormatListener(_messageWindow.Handle);
            Win32Interop.UnregisterHotKey(_messageWindow.Handle, HotkeyToggleRackId);
            _messageWindow.Dispose();
        }
        _trayIcon?.Dispose();
        // Closing the mutex handle lets the name be released, so a later launch can become the
        // primary instance.
        _singleInstanceMutex?.Dispose();
        base.OnExit(e);
    }
}
