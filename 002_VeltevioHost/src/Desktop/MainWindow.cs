/*
 * Hosts the desktop console: a borderless WinForms window whose whole client area is a WebView2
 * control showing a UI served over loopback HTTP, either by an in-process agent or by a background
 * service bridge. A constructor picks the mode, and the Load event (or a later restore from the
 * tray) starts WebView2 initialization. Initialization locates or extracts the native loader,
 * installs the runtime if needed, and retries environment creation; on failure it shows a fallback
 * panel. Web messages from the page drive dragging, maximizing, fullscreen and closing, and the
 * window posts its state back as JSON. Closing usually hides to the tray; a WebSocket watcher or
 * agent events turn toasts and restore requests into tray balloons and window restores.
 */
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Veltevio.Core.Protocol;
using Veltevio.Host.Agent;
using Veltevio.Host.Bridge;
using Veltevio.Host.Service;
using Veltevio.Host.Update;
using Veltevio.Host.Vpn;

namespace Veltevio.Host.Desktop;

/// <summary>
/// Custom window chrome works like this: FormBorderStyle is None, but CreateParams restores the
/// native frame styles, WndProc answers hit tests for a thin resize band, and the web page asks for
/// caption drags through web messages.
/// </summary>
public sealed class MainWindow : Form
{
    // ----- Win32 handling for native custom frameless window resizing & Snap -----
    private const int WM_GETMINMAXINFO = 0x0024;
    /// <summary>
    /// WM_NCHITTEST is answered manually so the borderless window still offers native resize edges
    /// and corners while it is in the Normal state.
    /// </summary>
    private const int WM_NCHITTEST = 0x0084;
    /// <summary>
    /// Sent with HTCAPTION after ReleaseCapture so the system runs its own move loop for a drag
    /// that the web page started.
    /// </summary>
    private const int WM_NCLBUTTONDOWN = 0xA1;
    private const int HTCAPTION = 0x02;
    /// <summary>
    /// HT* values are the hit-test codes returned in m.Result; Windows uses them to pick the resize
    /// cursor and the edge being dragged.
    /// </summary>
    private const int HTLEFT = 10;
    private const int HTRIGHT = 11;
    private const int HTTOP = 12;
    private const int HTTOPLEFT = 13;
    private const int HTTOPRIGHT = 14;
    private const int HTBOTTOM = 15;
    private const int HTBOTTOMLEFT = 16;
    private const int HTBOTTOMRIGHT = 17;

    /// <summary>
    /// These styles are OR-ed into CreateParams so the frameless window keeps system minimize,
    /// maximize, thick-frame resizing and the system menu.
    /// </summary>
    private const int WS_MINIMIZEBOX = 0x00020000;
    private const int WS_MAXIMIZEBOX = 0x00010000;
    private const int WS_THICKFRAME = 0x00040000;
    private const int WS_SYSMENU = 0x00080000;

    /// <summary>
    /// SW_RESTORE is passed to ShowWindow to take a minimized window out of the minimized state
    /// before WindowState is set.
    /// </summary>
    private const int SW_RESTORE = 9;
    /// <summary>
    /// MONITOR_DEFAULTTONEAREST makes MonitorFromWindow return the closest monitor even when the
    /// window lies partly off-screen.
    /// </summary>
    private const uint MONITOR_DEFAULTTONEAREST = 2;
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;

    /// <summary>
    /// Form padding in pixels; it exposes the dark form background as a visible border around the
    /// WebView while the window is Normal, and it is dropped when maximized or fullscreen.
    /// </summary>
    private const int ResizeBorderThickness = 4;
    /// <summary>
    /// Width of the hit-test band measured inward from each client edge; a point within 7 pixels of
    /// the left edge, for example, reports HTLEFT.
    /// </summary>
    private const int ResizeHitGrip = 7;

    /// <summary>
    /// Layouts mirror the Win32 structures so Marshal can read and write them at the pointers
    /// Windows passes in.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X; public int Y; }

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT { public int Left; public int Top; public int Right; public int Bottom; }

    /// <summary>
    /// MINMAXINFO arrives through WM_GETMINMAXINFO's lParam; ApplyMonitorMinMaxInfo rewrites its
    /// maximize position and size in place.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MINMAXINFO
    {
        public POINT ptReserved;
        public POINT ptMaxSize;
        public POINT ptMaxPosition;
        public POINT ptMinTrackSize;
        public POINT ptMaxTrackSize;
    }

    /// <summary>
    /// cbSize must be filled in before calling GetMonitorInfo, which is done at each construction
    /// site with Marshal.SizeOf.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct MONITORINFO
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
    }

    /// <summary>
    /// Win32 imports are limited to System32, so the user32 and dwmapi DLLs are resolved only from
    /// the system directory.
    /// </summary>
    [DllImport("user32.dll")][DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")][DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern nint SendMessage(nint hWnd, int msg, int wParam, int lParam);
    [DllImport("user32.dll")][DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern bool ShowWindow(nint hWnd, int nCmdShow);
    [DllImport("user32.dll")][DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern bool SetForegroundWindow(nint hWnd);
    [DllImport("user32.dll")][DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern nint MonitorFromWindow(nint hwnd, uint dwFlags);
    [DllImport("user32.dll", CharSet = CharSet.Auto)][DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern bool GetMonitorInfo(nint hMonitor, ref MONITORINFO lpmi);
    /// <summary>
    /// Used once at handle creation to request a dark native frame; a failure is swallowed.
    /// </summary>
    [DllImport("dwmapi.dll")][DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int attrValue, int attrSize);

    // ----------------------------------------------------------------------------

    private readonly VeltevioAgentRuntime? _localAgent;
    /// <summary>
    /// Null when no single-instance coordinator was supplied; a second launch uses its
    /// RestoreRequested event to bring this window forward.
    /// </summary>
    private readonly DesktopSingleInstanceCoordinator? _singleInstance;
    private readonly NotifyIcon _trayIcon;
    private readonly Icon _brandIcon;
    /// <summary>
    /// WebView2 user data folder for the first attempt; later attempts add a per-process suffix to
    /// it.
    /// </summary>
    private readonly string _webViewDataDir;
    /// <summary>
    /// Kept for the whole lifetime: it makes closing hide to the tray and blocks the automatic
    /// browser fallback when the runtime is missing.
    /// </summary>
    private readonly bool _startMinimizedToTray;
    private WebView2 _webView;
    private string _launchUrl;
    /// <summary>
    /// Formatted ID shown in the title, tray text and panels; it changes when the window switches
    /// to a service bridge.
    /// </summary>
    private string _formattedId;
    /// <summary>
    /// True once the UI comes from the service bridge; closing then always hides to the tray.
    /// </summary>
    private bool _isServiceAttached;
    /// <summary>
    /// Starts equal to _startMinimizedToTray and is cleared only by RestoreWindow; while it is set,
    /// SetVisibleCore keeps the form hidden and EnsureWebViewInitialized does nothing.
    /// </summary>
    private bool _suppressInitialTrayShow;
    /// <summary>
    /// _webViewInitStarted guards against starting initialization twice; _webViewReady marks
    /// success, and after that no further initialization starts.
    /// </summary>
    private bool _webViewInitStarted;
    private bool _webViewReady;
    /// <summary>
    /// Set only when an incoming-connection notification restored a hidden or minimized window, so
    /// a later consent_completed message can hide it again; every manual restore clears it.
    /// </summary>
    private bool _autoRestoredForIncomingConsent;

    /// <summary>
    /// Fullscreen is emulated by resizing the window to the monitor rectangle; the pre-fullscreen
    /// state and bounds are saved so they can be restored afterwards.
    /// </summary>
    private bool _isFullScreen;
    private FormWindowState _preFullScreenWindowState;
    /// <summary>
    /// Default bounds in case fullscreen is left without ever having recorded real ones; the width
    /// and height match the initial window size.
    /// </summary>
    private Rectangle _preFullScreenBounds = new(100, 100, 1280, 820);
    /// <summary>
    /// Set only by the tray menu's exit item, so OnWindowClosing lets the close proceed instead of
    /// hiding to the tray.
    /// </summary>
    private bool _reallyExiting;
    /// <summary>
    /// Ensures the "running in background" balloon is shown once per window lifetime.
    /// </summary>
    private bool _shownMinimizeHint;
    /// <summary>
    /// Owns the running WebSocket watcher; each new watcher cancels and disposes the previous one,
    /// and closing the window cancels it.
    /// </summary>
    private CancellationTokenSource? _bridgeWatcherCts;
    /// <summary>
    /// Process-wide lock and flag so the native loader setup runs once across all windows and
    /// static callers.
    /// </summary>
    private static readonly object LoaderSync = new();
    private static bool _loaderConfigured;

    /// <summary>
    /// Frees the HICON created by Bitmap.GetHicon in the drawn-icon fallback.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern bool DestroyIcon(nint hIcon);

    /// <summary>
    /// Local-agent mode: the UI comes from the in-process LocalUiServer, and the window subscribes
    /// to agent notifications and restore requests.
    /// </summary>
    public MainWindow(
        VeltevioAgentRuntime agent,
        LocalUiServer uiServer,
        bool startMinimizedToTray = false,
        DesktopSingleInstanceCoordinator? singleInstance = null)
    {
        // Runs before any WebView2 object is created so the native loader DLL is already
        // resolvable.
        EnsureWebView2NativeLoader();
        _localAgent = agent;
        _singleInstance = singleInstance;
        _launchUrl = uiServer.LaunchUrl;
        _formattedId = agent.Identity.FormattedId;
        // Starts unattached; SwitchedToServiceBridge can flip this later when the UI server hands
        // over to a service.
        _isServiceAttached = false;
        _startMinimizedToTray = startMinimizedToTray;
        _suppressInitialTrayShow = startMinimizedToTray;
        // The user data folder sits under the agent profile directory, so each profile keeps its
        // own browser storage.
        _webViewDataDir = Path.Combine(agent.ProfileDirectory, "webview2");

        _brandIcon = LoadOfficialVeltevioIcon();
        _webView = CreateWebViewControl();
        _trayIcon = CreateTrayIcon();
        // The default profile gets the plain title; any other profile name is shown in parentheses
        // before the ID.
        ConfigureWindowChrome(agent.ProfileName == "default" ? $"Veltevio — {_formattedId}" : $"Veltevio ({agent.ProfileName}) — {_formattedId}");

        agent.NotificationRaised += HandleNotification;
        agent.ConsoleRestoreRequested += OnAgentConsoleRestoreRequested;
        if (_singleInstance is not null)
        {
            _singleInstance.RestoreRequested += OnExternalSingleInstanceRestoreRequested;
        }
        // The event may be raised off the UI thread, so the switch is marshalled with BeginInvoke;
        // a disposed form is skipped because BeginInvoke would throw.
        uiServer.SwitchedToServiceBridge += bridge =>
        {
            if (IsDisposed)
            {
                return;
            }

            BeginInvoke(() => SwitchToServiceBridge(bridge));
        };

        // WebView initialization is deferred to Load so it runs on the UI thread with a handle;
        // when the window starts in the tray it waits until RestoreWindow.
        Load += (_, _) => EnsureWebViewInitialized();
        FormClosing += OnWindowClosing;
    }

    /// <summary>
    /// Service-bridge mode: the UI is served by a separate service on the bridge port, and
    /// notifications come over the WebSocket watcher rather than agent events.
    /// </summary>
    public MainWindow(
        ServiceBridgeState bridge,
        bool startMinimizedToTray = false,
        DesktopSingleInstanceCoordinator? singleInstance = null)
    {
        EnsureWebView2NativeLoader();
        _singleInstance = singleInstance;
        // The bridge token is put in the query string of the loopback URL that the WebView
        // navigates to.
        _launchUrl = $"http://127.0.0.1:{bridge.Port}/?token={bridge.Token}";
        _formattedId = bridge.FormattedId;
        _isServiceAttached = true;
        _startMinimizedToTray = startMinimizedToTray;
        _suppressInitialTrayShow = startMinimizedToTray;
        // A fixed folder under the local application data directory, shared by every
        // service-attached window of this user.
        _webViewDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Veltevio", "webview2-service-ui");

        _brandIcon = LoadOfficialVeltevioIcon();
        _webView = CreateWebViewControl();
        _trayIcon = CreateTrayIcon();
        ConfigureWindowChrome($"Veltevio — {_formattedId}");
        if (_singleInstance is not null)
        {
            _singleInstance.RestoreRequested += OnExternalSingleInstanceRestoreRequested;
        }

        // The watcher starts at construction, so tray toasts and restore requests work even before
        // the WebView exists.
        StartBridgeNotificationWatcher(bridge);
        Load += (_, _) => EnsureWebViewInitialized();
        FormClosing += OnWindowClosing;
    }

    /// <summary>
    /// Keeps the first Show hidden while _suppressInitialTrayShow is set, so a tray start never
    /// flashes the window.
    /// </summary>
    protected override void SetVisibleCore(bool value)
    {
        if (_suppressInitialTrayShow && value)
        {
            if (!IsHandleCreated)
            {
                // The handle is still created so BeginInvoke, Handle-based Win32 calls and the
                // tray restore path all work while the form stays invisible.
                CreateHandle();
            }

            base.SetVisibleCore(false);
            return;
        }

        base.SetVisibleCore(value);
    }

    /// <summary>
    /// Runs on the coordinator's thread, so the restore is queued onto the UI thread; BeginInvoke
    /// throws once the handle is gone during shutdown, which the catch absorbs.
    /// </summary>
    private void OnExternalSingleInstanceRestoreRequested()
    {
        if (IsDisposed)
        {
            return;
        }

        try
        {
            BeginInvoke(() =>
            {
                // A restore asked for from outside counts as a manual open, so a later
                // consent_completed will not hide the window.
                _autoRestoredForIncomingConsent = false;
                RestoreWindow(forceForeground: true);
            });
        }
        catch
        {
            // Ignore during shutdown.
        }
    }

    /// <summary>
    /// Shared by agent ConsoleRestoreRequested events and by restore_window messages from the
    /// bridge watcher; both can arrive off the UI thread.
    /// </summary>
    private void OnAgentConsoleRestoreRequested()
    {
        if (IsDisposed)
        {
            return;
        }

        try
        {
            BeginInvoke(() =>
            {
                _autoRestoredForIncomingConsent = false;
                RestoreWindow(forceForeground: true);
            });
        }
        catch
        {
            // Ignore during shutdown.
        }
    }

    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams cp = base.CreateParams;
            // Adding these styles back to a FormBorderStyle.None window gives it native resizing,
            // Snap and taskbar minimize/maximize behaviour without a visible caption.
            cp.Style |= WS_THICKFRAME | WS_MINIMIZEBOX | WS_MAXIMIZEBOX | WS_SYSMENU;
            return cp;
        }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        try
        {
            int useDarkMode = 1;
            // The attribute value must be passed by reference with its size; the HRESULT is
            // ignored.
            DwmSetWindowAttribute(Handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref useDarkMode, sizeof(int));
        }
        catch
        {
            // Ignore on platforms/windows without DWM support
        }
    }

    /// <summary>
    /// Padding follows the window state: 4 pixels in Normal and none when maximized or fullscreen,
    /// so the WebView fills the screen edge to edge.
    /// </summary>
    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        Padding desiredPadding = (WindowState == FormWindowState.Maximized || _isFullScreen)
            ? Padding.Empty
            : new Padding(ResizeBorderThickness);
        // Padding is only assigned when it changes, which avoids a layout pass on every resize.
        if (Padding != desiredPadding)
        {
            Padding = desiredPadding;
        }
        // Every resize, including maximize and restore, is reported to the page so it can update
        // its own title-bar buttons.
        PostWindowStateToWebView();
    }

    protected override void WndProc(ref Message m)
    {
        // Windows' default values are filled in first, then adjusted to the current monitor.
        if (m.Msg == WM_GETMINMAXINFO)
        {
            base.WndProc(ref m);
            ApplyMonitorMinMaxInfo(m.LParam);
            return;
        }

        // Custom edges are only offered in the Normal state; a maximized or fullscreen window
        // keeps whatever the default procedure returns.
        if (m.Msg == WM_NCHITTEST && WindowState == FormWindowState.Normal && !_isFullScreen)
        {
            // The default procedure runs first, so a point outside the grip band keeps its default
            // hit-test result.
            base.WndProc(ref m);

            long lParam = m.LParam.ToInt64();
            // lParam packs screen X in the low word and Y in the high word; casting to short keeps
            // negative values, which occur on monitors left of or above the primary one.
            short screenX = (short)(lParam & 0xFFFF);
            short screenY = (short)((lParam >> 16) & 0xFFFF);

            Point p = PointToClient(new Point(screenX, screenY));

            // Corners are tested before edges, so a point within 7 pixels of two edges resizes
            // diagonally; with a 1280-pixel-wide client, X of 1273 or more counts as the right
            // side.
            if (p.X <= ResizeHitGrip && p.Y <= ResizeHitGrip)
            {
                m.Result = HTTOPLEFT;
                return;
            }
            if (p.X >= ClientSize.Width - ResizeHitGrip && p.Y <= ResizeHitGrip)
            {
                m.Result = HTTOPRIGHT;
                return;
            }
            if (p.X <= ResizeHitGrip && p.Y >= ClientSize.Height - ResizeHitGrip)
            {
                m.Result = HTBOTTOMLEFT;
                return;
            }
            if (p.X >= ClientSize.Width - ResizeHitGrip && p.Y >= ClientSize.Height - ResizeHitGrip)
            {
                m.Result = HTBOTTOMRIGHT;
                return;
            }

            if (p.X <= ResizeHitGrip) { m.Result = HTLEFT; return; }
            if (p.X >= ClientSize.Width - ResizeHitGrip) { m.Result = HTRIGHT; return; }
            if (p.Y <= ResizeHitGrip) { m.Result = HTTOP; return; }
            if (p.Y >= ClientSize.Height - ResizeHitGrip) { m.Result = HTBOTTOM; return; }

            // A point outside every band keeps the default result set by base.WndProc above.
            return;
        }

        base.WndProc(ref m);
    }

    /// <summary>
    /// Makes maximize fill the monitor work area, or the full monitor rectangle while fullscreen,
    /// since a borderless window would otherwise use Windows' defaults for the maximized size.
    /// </summary>
    private void ApplyMonitorMinMaxInfo(nint lParam)
    {
        try
        {
            nint hMonitor = MonitorFromWindow(Handle, MONITOR_DEFAULTTONEAREST);
            if (hMonitor == IntPtr.Zero) return;

            // GetMonitorInfo fails when cbSize is not set, and in that case the default values are
            // left untouched.
            MONITORINFO info = new() { cbSize = Marshal.SizeOf(typeof(MONITORINFO)) };
            if (!GetMonitorInfo(hMonitor, ref info)) return;

            MINMAXINFO minMax = Marshal.PtrToStructure<MINMAXINFO>(lParam);

            // Fullscreen uses the whole monitor, taskbar area included; otherwise maximize stops
            // at the work area.
            RECT workArea = _isFullScreen ? info.rcMonitor : info.rcWork;
            // ptMaxPosition is relative to the monitor origin: for a monitor at (1920,0) with work
            // area (1920,0)-(3840,1040), the position is (0,0) and the size 1920x1040.
            minMax.ptMaxPosition.X = workArea.Left - info.rcMonitor.Left;
            minMax.ptMaxPosition.Y = workArea.Top - info.rcMonitor.Top;
            // The maximized size never drops below MinimumSize, even on a very small work area.
            minMax.ptMaxSize.X = Math.Max(MinimumSize.Width, workArea.Right - workArea.Left);
            minMax.ptMaxSize.Y = Math.Max(MinimumSize.Height, workArea.Bottom - workArea.Top);

            // The maximum tracking size is raised to at least the maximized size so Windows does
            // not clamp the maximized window.
            minMax.ptMaxTrackSize.X = Math.Max(minMax.ptMaxTrackSize.X, minMax.ptMaxSize.X);
            minMax.ptMaxTrackSize.Y = Math.Max(minMax.ptMaxTrackSize.Y, minMax.ptMaxSize.Y);

            // The edited structure is written back to the same pointer, which is how
            // WM_GETMINMAXINFO returns its answer.
            Marshal.StructureToPtr(minMax, lParam, false);
        }
        catch
        {
            // Silently ignore
        }
    }

    /// <summary>
    /// Shared by both constructors; FormBorderStyle.None hides the native caption, because the web
    /// page draws its own title bar.
    /// </summary>
    private void ConfigureWindowChrome(string title)
    {
        Text = title;
        Icon = _brandIcon;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1280, 820);
        MinimumSize = new Size(940, 620);
        BackColor = Color.FromArgb(13, 15, 19);
        // The initial padding matches the Normal state; OnResize keeps it in step afterwards.
        Padding = new Padding(ResizeBorderThickness);
        Controls.Add(_webView);
    }

    /// <summary>
    /// The dark DefaultBackgroundColor is shown before the first paint, so no white flash appears
    /// behind the page.
    /// </summary>
    private static WebView2 CreateWebViewControl() => new()
    {
        Dock = DockStyle.Fill,
        AllowExternalDrop = true,
        DefaultBackgroundColor = Color.FromArgb(17, 19, 23)
    };

    /// <summary>
    /// Used before a retry, since the next attempt needs a new WebView2 instance; disposal errors
    /// are ignored so a fresh control is always added.
    /// </summary>
    private void RecreateWebViewControl()
    {
        try
        {
            if (Controls.Contains(_webView))
            {
                Controls.Remove(_webView);
            }

            _webView.Dispose();
        }
        catch
        {
            // Ignore disposal noise from a transient COM failure.
        }

        _webView = CreateWebViewControl();
        Controls.Add(_webView);
    }

    /// <summary>
    /// The menu and icon are created once per window; the icon is disposed in OnWindowClosing only
    /// when the window really closes.
    /// </summary>
    private NotifyIcon CreateTrayIcon()
    {
        ContextMenuStrip menu = new();
        _ = menu.Items.Add($"Apri Veltevio ({_formattedId})", null, (_, _) =>
        {
            _autoRestoredForIncomingConsent = false;
            RestoreWindow(forceForeground: true);
        });
        // Clipboard.SetText requires an STA thread; the menu click runs on the UI thread, which
        // meets that.
        _ = menu.Items.Add("Copia il tuo ID", null, (_, _) => Clipboard.SetText(_formattedId));
        _ = menu.Items.Add(new ToolStripSeparator());
        _ = menu.Items.Add("Esci dall'interfaccia", null, (_, _) =>
        {
            // Marks a real exit so OnWindowClosing lets Close proceed instead of hiding to the
            // tray.
            _reallyExiting = true;
            Close();
        });

        NotifyIcon icon = new()
        {
            Icon = _brandIcon,
            Text = $"Veltevio — ID {_formattedId}",
            ContextMenuStrip = menu,
            Visible = true
        };
        // Double-clicking the tray icon behaves like the Open menu item.
        icon.DoubleClick += (_, _) =>
        {
            _autoRestoredForIncomingConsent = false;
            RestoreWindow(forceForeground: true);
        };
        return icon;
    }

    /// <summary>
    /// Runs on the UI thread through BeginInvoke; it updates every place that shows the ID, then
    /// points the WebView and the watcher at the new bridge.
    /// </summary>
    private void SwitchToServiceBridge(ServiceBridgeState bridge)
    {
        _isServiceAttached = true;
        _formattedId = bridge.FormattedId;
        _launchUrl = $"http://127.0.0.1:{bridge.Port}/?token={bridge.Token}";
        Text = $"Veltevio — {_formattedId}";
        _trayIcon.Text = $"Veltevio — ID {_formattedId}";
        // If the WebView is not initialized yet, the new _launchUrl is used by the later Navigate
        // in InitializeWebViewAsync.
        if (_webView.CoreWebView2 is not null)
        {
            _webView.CoreWebView2.Navigate(_launchUrl);
        }

        // Watch WebSocket events over the new bridge.
        StartBridgeNotificationWatcher(bridge);
    }

    /// <summary>
    /// Connects to the bridge's ui-ws endpoint and turns toast and restore_window events into tray
    /// balloons and window restores; it reconnects after failures and probes again for the service
    /// port.
    /// </summary>
    private void StartBridgeNotificationWatcher(ServiceBridgeState bridge)
    {
        // The previous watcher is cancelled first, so at most one loop per window keeps reading
        // events.
        _bridgeWatcherCts?.Cancel();
        _bridgeWatcherCts?.Dispose();
        _bridgeWatcherCts = new CancellationTokenSource();
        CancellationToken ct = _bridgeWatcherCts.Token;

        // The loop runs on the thread pool; every UI change it triggers goes through methods that
        // marshal with BeginInvoke.
        _ = Task.Run(async () =>
        {
            // Local copy that is replaced when a probe finds the service on a new port, so the
            // next connect uses the fresh port and token.
            ServiceBridgeState activeBridge = bridge;

            while (!ct.IsCancellationRequested)
            {
                try
                {
                    using ClientWebSocket ws = new();
                    // The socket is disposed at the end of each outer iteration, so each reconnect
                    // starts with a new ClientWebSocket.
                    Uri uri = new($"ws://127.0.0.1:{activeBridge.Port}/ui-ws?token={activeBridge.Token}");
                    await ws.ConnectAsync(uri, ct);

                    // A frame is read in 16 KB chunks and gathered in the MemoryStream until
                    // EndOfMessage.
                    byte[] buffer = new byte[16 * 1024];
                    using MemoryStream ms = new();
                    while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
                    {
                        // The stream is reset per message instead of reallocated.
                        ms.SetLength(0);
                        bool oversized = false;
                        long totalBytes = 0;
                        WebSocketReceiveResult res;
                        // Reading continues until EndOfMessage even after an overflow, so the rest
                        // of an oversized message is drained and the next read starts on a message
                        // boundary.
                        do
                        {
                            res = await ws.ReceiveAsync(buffer, ct);
                            if (res.MessageType == WebSocketMessageType.Close)
                            {
                                break;
                            }

                            totalBytes += res.Count;
                            // Once the running total passes the UI server's limit the partial data
                            // is discarded; for example, with a limit of 1 MB, a 1.2 MB message is
                            // read in full but never parsed.
                            if (totalBytes > LocalUiServer.MaxUiWsMessageBytes)
                            {
                                oversized = true;
                                ms.SetLength(0);
                                // In a do-while, continue jumps to the EndOfMessage test, so
                                // draining goes on without writing.
                                continue;
                            }

                            // Once oversized is set, later fragments of the same message are never
                            // written, even if a single chunk would still fit.
                            if (!oversized && res.Count > 0)
                            {
                                ms.Write(buffer, 0, res.Count);
                            }
                        }
                        while (!res.EndOfMessage);

                        // A Close frame ends the inner loop; the outer loop then reconnects at
                        // once with a new socket.
                        if (res.MessageType == WebSocketMessageType.Close)
                        {
                            break;
                        }

                        // The drained oversized message is dropped and the next message is read.
                        if (oversized)
                        {
                            continue;
                        }

                        // Only text messages are parsed; GetBuffer avoids a copy, and the length
                        // limits decoding to the bytes actually written.
                        if (res.MessageType == WebSocketMessageType.Text)
                        {
                            using JsonDocument doc = JsonDocument.Parse(Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length));
                            // Messages without a string type property, or with other types, are
                            // ignored.
                            if (doc.RootElement.TryGetProperty("type", out JsonElement typeProp))
                            {
                                string? eventType = typeProp.GetString();
                                if (eventType == "toast")
                                {
                                    if (doc.RootElement.TryGetProperty("data", out JsonElement dataProp))
                                    {
                                        // A missing or null title falls back to the app name, and
                                        // a missing message to an empty string.
                                        string title = dataProp.TryGetProperty("title", out JsonElement t) ? t.GetString() ?? "Veltevio" : "Veltevio";
                                        string msg = dataProp.TryGetProperty("message", out JsonElement m) ? m.GetString() ?? "" : "";
                                        HandleNotification(title, msg);
                                    }
                                }
                                else if (eventType == "restore_window")
                                {
                                    // Reuses the agent restore handler, which marshals to the UI
                                    // thread and clears the consent auto-restore flag.
                                    OnAgentConsoleRestoreRequested();
                                }
                            }
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation from ConnectAsync or ReceiveAsync ends the watcher without a
                    // retry.
                    break;
                }
                catch
                {
                    // Retry connection after delay.
                    try
                    {
                        // Any other failure, including a refused connection or a JSON parse error,
                        // waits 2 seconds and reconnects; the delay also observes the token so
                        // cancellation stops the loop here.
                        await Task.Delay(2000, ct);
                        // Probe the running service — it might have restarted with a new port
                        ServiceBridgeState? refreshed = await ServiceInstallationManager.TryProbeRunningServiceWorkerAsync(ct);
                        // When the probe finds a running service, the next connect uses its port
                        // and token; a null result keeps the old bridge for the next attempt.
                        if (refreshed is not null)
                        {
                            activeBridge = refreshed;
                            string nextUrl = $"http://127.0.0.1:{refreshed.Port}/?token={refreshed.Token}";
                            // The WebView only navigates again when the URL actually changed, and
                            // the update runs on the UI thread.
                            if (!IsDisposed && nextUrl != _launchUrl)
                            {
                                // Navigate is skipped with ?. when the WebView is not initialized
                                // yet; _launchUrl is still updated so a later initialization uses
                                // it.
                                BeginInvoke(() =>
                                {
                                    _launchUrl = nextUrl;
                                    _webView.CoreWebView2?.Navigate(_launchUrl);
                                });
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }
            }
        }, ct);
    }

    /// <summary>
    /// Called from agent events and from the watcher thread; the work is queued to the UI thread,
    /// and a form closed in between makes BeginInvoke throw, which the catch swallows.
    /// </summary>
    private void HandleNotification(string title, string msg)
    {
        if (IsDisposed)
        {
            return;
        }

        try
        {
            // ActiveForm and Visible are read on the UI thread inside the queued delegate, so the
            // balloon decision uses the state at display time.
            BeginInvoke(() =>
            {
                // The balloon appears only when the window is not the active one or is hidden.
                if (ActiveForm != this || !Visible)
                {
                    _trayIcon.ShowBalloonTip(3500, title, msg, ToolTipIcon.Info);
                }

                // Incoming-connection notifications, matched by a case-insensitive phrase in the
                // title, always restore the window so the user can answer the consent prompt.
                if (title.Contains("connessione in arrivo", StringComparison.OrdinalIgnoreCase))
                {
                    // The flag is set only when the window was hidden or minimized, so
                    // consent_completed hides it again only in that case and leaves a window the
                    // user already had open alone.
                    if (!Visible || WindowState == FormWindowState.Minimized)
                    {
                        _autoRestoredForIncomingConsent = true;
                    }

                    RestoreWindow(forceForeground: true);
                }
            });
        }
        catch
        {
            // Ignora notifiche a shutdown in corso.
        }
    }

    /// <summary>
    /// Checks the runtime in three ways, from cheapest to most manual: a browser version string
    /// from the loader, the installation check in AppUpdateService, then a fixed runtime executable
    /// next to the app or in the install directory.
    /// </summary>
    public static bool IsWebView2RuntimeAvailable()
    {
        EnsureWebView2NativeLoader();

        try
        {
            // This call needs the native loader, which is why EnsureWebView2NativeLoader runs
            // first; a missing runtime either throws or returns an empty string.
            if (!string.IsNullOrWhiteSpace(CoreWebView2Environment.GetAvailableBrowserVersionString()))
            {
                return true;
            }
        }
        catch
        {
            // Falls through to the installation and bundled runtime checks below.
        }

        // Covers cases where the loader cannot see a runtime that is nevertheless installed, such
        // as a different registry view.
        if (AppUpdateService.IsWebView2RuntimeInstalled())
        {
                return true;
        }

        // The fixed-runtime folders checked here match those used as fallbacks in
        // TryCreateWebViewEnvironmentAsync.
        return new[]
        {
            Path.Combine(AppContext.BaseDirectory, "webview2-runtime", "msedgewebview2.exe"),
            Path.Combine(ServiceInstallationManager.InstallDirectory, "webview2-runtime", "msedgewebview2.exe")
        }.Any(File.Exists);
    }

    /// <summary>
    /// Assicura che il file loader nativo di WebView2 sia scrivibile e sia noto all'host .NET.
    /// Gestisce bundle -SelfContained, cartelle pubblicate a mano, DLL gia' presente o da estrarre.
    /// </summary>
    private static void EnsureWebView2NativeLoader()
    {
        // _loaderConfigured is set only at the end of the try block, so an exception leaves it
        // false and the next call tries again.
        lock (LoaderSync)
        {
            if (_loaderConfigured)
            {
                return;
            }

            try
            {
                // Candidate order: the app base directory, its runtimes/win-x64/native subfolder,
                // then each entry in the host's NATIVE_DLL_SEARCH_DIRECTORIES; the first folder
                // holding the loader DLL wins.
                string? loaderDir = null;
                List<string> candidates = [];
                if (!string.IsNullOrWhiteSpace(AppContext.BaseDirectory))
                {
                    candidates.Add(AppContext.BaseDirectory);
                    candidates.Add(Path.Combine(AppContext.BaseDirectory, "runtimes", "win-x64", "native"));
                }
                // The host supplies this value as a path-separator-joined list; empty and
                // whitespace-only entries are skipped.
                if (AppContext.GetData("NATIVE_DLL_SEARCH_DIRECTORIES") is string nativeSearchDirs
                    && !string.IsNullOrWhiteSpace(nativeSearchDirs))
                {
                    foreach (string part in nativeSearchDirs.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string trimmed = part.Trim();
                        if (!string.IsNullOrWhiteSpace(trimmed))
                        {
                            candidates.Add(trimmed);
                        }
                    }
                }
                foreach (string candidate in candidates)
                {
                    string dllPath = Path.Combine(candidate, "WebView2Loader.dll");
                    if (File.Exists(dllPath))
                    {
                        loaderDir = candidate;
                        break;
                    }
                }

                // When no folder has the DLL, the copy embedded in the assembly is extracted to a
                // per-user folder, for example when the app runs from a single-file bundle.
                if (loaderDir is null)
                {
                    using Stream? emb = typeof(MainWindow).Assembly.GetManifestResourceStream(
                        "Assets/WebView2Loader-x64.dll");
                    if (emb is not null)
                    {
                        // The extraction folder name contains a fixed version segment, so
                        // different loader builds do not overwrite one another.
                        string extractDir = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            "Veltevio",
                            "native",
                            "win-x64",
                            "1.0.2903.40");
                        Directory.CreateDirectory(extractDir);
                        string target = Path.Combine(extractDir, "WebView2Loader.dll");
                        // The file is rewritten only if it is missing or its size differs from the
                        // embedded resource; an existing file of the same size is reused as is.
                        bool needWrite = !File.Exists(target) || new FileInfo(target).Length != emb.Length;
                        if (needWrite)
                        {
                            // The data is written to a process-specific temp file and then moved
                            // over the target, so two processes starting together never load a
                            // half-written DLL.
                            string tmp = Path.Combine(extractDir, $"WebView2Loader.{Environment.ProcessId}.tmp");
                            try
                            {
                                using (FileStream fs = new(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                                {
                                    emb.CopyTo(fs);
                                }
                                // If the move fails, for example because another process holds the
                                // target open, the temp file is deleted and the existing target,
                                // if any, is still used below.
                                File.Move(tmp, target, overwrite: true);
                            }
                            catch
                            {
                                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                            }
                        }
                        // The extraction folder counts only if the DLL exists there after the
                        // write attempt.
                        if (File.Exists(target)) loaderDir = extractDir;
                    }
                }

                // Sempre: registra il percorso del loader prima di caricarlo (evita NOACCESS 0x80004004 in WinExe).
                if (loaderDir is not null)
                {
                    // Folder registration can fail when it is read-only or already set; the
                    // full-path load below runs in either case.
                    try
                    {
                        CoreWebView2Environment.SetLoaderDllFolderPath(loaderDir);
                    }
                    catch
                    {
                        // Paths condivisi (es. Bin/Publish) sono read-only: il full-path load sotto basta.
                    }

                    // Loading by full path puts the DLL in the process before WebView2 looks it up
                    // by name.
                    _ = NativeLibrary.TryLoad(Path.Combine(loaderDir, "WebView2Loader.dll"), out _);
                }
                else
                {
                    // Without a known folder, the default native probing relative to the WebView2
                    // Core assembly is used; the result is ignored and a failure shows up later as
                    // a WebView2 exception.
                    _ = NativeLibrary.TryLoad(
                        "WebView2Loader.dll",
                        typeof(CoreWebView2Environment).Assembly,
                        searchPath: null,
                        out _);
                }

                // Marked done even when no loader was found, so later calls do not repeat the
                // search.
                _loaderConfigured = true;
            }
            catch
            {
                // Se qualcosa va storto restituiremo RuntimeNotFound con un fallback coerente.
            }
        }
    }

    /// <summary>
    /// Entry point from Load and RestoreWindow; the guards make it a no-op while the window is
    /// still hidden in the tray, already initializing, already initialized or disposed.
    /// </summary>
    private void EnsureWebViewInitialized()
    {
        if (_webViewReady || _webViewInitStarted || _suppressInitialTrayShow || IsDisposed)
        {
            return;
        }

        // Set before the async call, so a second call made before the first await returns is
        // ignored.
        _webViewInitStarted = true;
        _ = InitializeWebViewSafeAsync();
    }

    /// <summary>
    /// Fire-and-forget wrapper: exceptions not caught in InitializeWebViewAsync are logged and
    /// turned into the fallback panel, so no faulted task goes unobserved.
    /// </summary>
    private async Task InitializeWebViewSafeAsync()
    {
        try
        {
            await InitializeWebViewAsync();
        }
        catch (Exception ex)
        {
            // The diagnostic is appended to the startup log before any UI change.
            LogWebViewStartupDiagnostic(ex);

            if (!IsDisposed)
            {
                // Clearing the flag lets the fallback panel's button start a new initialization.
                _webViewInitStarted = false;
                FormBorderStyle = FormBorderStyle.Sizable;
                ShowBrowserFallbackPanel(IsWebView2RuntimeAvailable());
            }
        }
    }

    /// <summary>
    /// Ensures a runtime exists (installing it if needed), then makes up to three environment
    /// attempts and ends either with a navigated WebView or with the fallback panel.
    /// </summary>
    private async Task InitializeWebViewAsync()
    {
        // A missing runtime triggers the embedded bootstrapper, with a progress panel shown in
        // place of the WebView meanwhile.
        bool runtimePresent = IsWebView2RuntimeAvailable();
        if (!runtimePresent)
        {
            Panel bootstrapPanel = ShowWebViewBootstrapPanel();
            try
            {
                // The install result is ignored; availability is checked again, since a failed
                // exit code can still leave the runtime installed.
                _ = await TryInstallEmbeddedWebView2RuntimeAsync();
                runtimePresent = IsWebView2RuntimeAvailable();
            }
            finally
            {
                // The panel is removed in finally so it never stays on screen, even when the
                // install throws.
                if (!IsDisposed && Controls.Contains(bootstrapPanel))
                {
                    Controls.Remove(bootstrapPanel);
                    bootstrapPanel.Dispose();
                }
            }
        }

        // Holds only the last caught error; attempts where environment creation returned null
        // record nothing, so lastError may stay null.
        Exception? lastError = null;
        // Attempt 0 uses the shared data folder; attempts 1 and 2 use a per-process folder such as
        // "webview2-inst-1234", since another process may hold the shared folder locked.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            if (IsDisposed)
            {
                return;
            }

            // Both retries use the same per-process folder name, so only the first attempt
            // differs.
            string dataDir = attempt == 0
                ? _webViewDataDir
                : $"{_webViewDataDir}-inst-{Environment.ProcessId}";

            try
            {
            Directory.CreateDirectory(dataDir);
            // Retries wait 350 ms and then 700 ms, and each gets a fresh WebView2 control.
            if (attempt > 0)
            {
                await Task.Delay(350 * attempt);
                if (IsDisposed)
                {
                    return;
                }

                // The control is replaced because the previous one may already be tied to a failed
                // environment.
                RecreateWebViewControl();
            }
            else if (!Controls.Contains(_webView))
            {
                Controls.Add(_webView);
            }

            // Null means neither the default runtime nor a fixed runtime folder produced an
            // environment; the next attempt is tried.
            CoreWebView2Environment? env = await TryCreateWebViewEnvironmentAsync(dataDir);
            if (env is null)
            {
                continue;
            }

            // Binds the control to the environment; from here on CoreWebView2 is non-null.
            await _webView.EnsureCoreWebView2Async(env);
            // Default context menus, browser accelerator keys, the status bar and DevTools are
            // turned off so the page behaves like a native app surface.
            _webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            _webView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
            _webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
            _webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
            // Injected into each document: it flags desktop mode, stops dropped files from
            // navigating the page, sends F11 to the host as toggle_fullscreen, and suppresses
            // refresh, find, print and save shortcuts.
            await _webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                @"window.__VELTEVIO_DESKTOP__ = true;
window.addEventListener('dragover', function (e) { e.preventDefault(); }, false);
window.addEventListener('drop', function (e) { e.preventDefault(); }, false);
window.addEventListener('keydown', function (e) {
    var k = e.key;
    if (k === 'F11') {
        e.preventDefault();
        if (window.chrome && window.chrome.webview) {
            window.chrome.webview.postMessage({ action: 'toggle_fullscreen' });
        }
        return;
    }
    if (k === 'F3' || k === 'F5' || k === 'F7' ||
        ((e.ctrlKey || e.metaKey) && !e.altKey && (k === 'p' || k === 'P' || k === 's' || k === 'S'))) {
        e.preventDefault();
    }
}, false);");

            // Cattura messaggi web per toggle fullscreen
            _webView.CoreWebView2.WebMessageReceived -= OnWebViewMessageReceived;
            // Each handler is removed before being added, so a repeated initialization on the same
            // CoreWebView2 never subscribes it twice.
            _webView.CoreWebView2.WebMessageReceived += OnWebViewMessageReceived;

            _webView.CoreWebView2.NewWindowRequested -= OnWebViewNewWindowRequested;
            _webView.CoreWebView2.NewWindowRequested += OnWebViewNewWindowRequested;
            _webView.CoreWebView2.ContainsFullScreenElementChanged -= OnWebViewFullScreenElementChanged;
            _webView.CoreWebView2.ContainsFullScreenElementChanged += OnWebViewFullScreenElementChanged;
            _webView.CoreWebView2.NavigationCompleted -= OnWebViewNavigationCompleted;
            _webView.CoreWebView2.NavigationCompleted += OnWebViewNavigationCompleted;
            // Navigation starts before _webViewReady is set; NavigationCompleted then posts the
            // window state to the page.
            _webView.CoreWebView2.Navigate(_launchUrl);
            _webViewReady = true;
            return;
            }
            catch (Exception ex) when (
                ex is WebView2RuntimeNotFoundException
                or DllNotFoundException
                or BadImageFormatException
                or COMException
                or InvalidOperationException)
            {
                // Only these exception types lead to a retry; any other type leaves the method and
                // is handled by InitializeWebViewSafeAsync.
                lastError = ex;
            }
        }

        // Logging happens only when a caught exception was recorded; attempts that all returned
        // null environments leave no log entry.
        if (lastError is not null)
        {
            LogWebViewStartupDiagnostic(lastError);
        }

        // Restoring the sizable native border gives the fallback panel a usable frame, since the
        // web title bar is gone.
        _webViewInitStarted = false;
        FormBorderStyle = FormBorderStyle.Sizable;
        ShowBrowserFallbackPanel(runtimePresent);
        // A browser opens automatically only when the runtime is truly missing and the user did
        // not start the app in the tray.
        if (!runtimePresent && !_startMinimizedToTray)
        {
            OpenAppModeOrSystemBrowser();
        }
    }

    /// <summary>
    /// Appends a timestamped exception dump to a per-user log file; any I/O error is swallowed so
    /// logging never affects startup.
    /// </summary>
    private static void LogWebViewStartupDiagnostic(Exception ex)
    {
        try
        {
            string path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Veltevio",
                "webview2-startup.log");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The round-trip "O" format gives each entry a sortable timestamp with its offset.
            File.AppendAllText(path, $"[{DateTimeOffset.Now:O}] {ex}{Environment.NewLine}");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Tries the default runtime first, then fixed runtimes bundled next to the app or in the
    /// install directory; it returns null when none works.
    /// </summary>
    private static async Task<CoreWebView2Environment?> TryCreateWebViewEnvironmentAsync(string userDataDir)
    {
        // Called again because this static method may be reached without a window having run the
        // loader setup.
        EnsureWebView2NativeLoader();

        try
        {
            // A null browser folder means the installed runtime the loader discovers; the user
            // data folder keeps each profile separate.
            return await CoreWebView2Environment.CreateAsync(null, userDataDir, null);
        }
        catch (Exception ex) when (
            ex is WebView2RuntimeNotFoundException
            or DllNotFoundException
            or BadImageFormatException
            or COMException)
        {
            // Service/admin sessions often miss the user's Edge runtime registry view.
            // Prefer a bundled fixed runtime first, then the one in the installation directory.
            string[] runtimeRoots =
            [
                Path.Combine(AppContext.BaseDirectory, "webview2-runtime"),
                Path.Combine(ServiceInstallationManager.InstallDirectory, "webview2-runtime")
            ];

            // Folders without msedgewebview2.exe are skipped; a folder whose environment creation
            // throws moves on to the next one.
            foreach (string runtimeRoot in runtimeRoots)
            {
                string exe = Path.Combine(runtimeRoot, "msedgewebview2.exe");
                if (!File.Exists(exe))
                {
                    continue;
                }

                try
                {
                    return await CoreWebView2Environment.CreateAsync(runtimeRoot, userDataDir, null);
                }
                catch
                {
                    // Try the next runtime folder.
                }
            }

            // Null tells the caller to try again, rather than an exception.
            return null;
        }
    }

    /// <summary>
    /// Replaces the WebView with a progress panel while the runtime installs; the caller removes
    /// and disposes the returned panel.
    /// </summary>
    private Panel ShowWebViewBootstrapPanel()
    {
        // The WebView leaves the Controls collection here; attempt 0 of InitializeWebViewAsync
        // adds it back.
        Controls.Remove(_webView);

        Panel panel = new()
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(17, 19, 23),
            Padding = new Padding(48)
        };

        Label title = new()
        {
            AutoSize = true,
            Location = new Point(48, 56),
            Font = new Font("Segoe UI", 14, FontStyle.Bold),
            ForeColor = Color.FromArgb(249, 115, 22),
            Text = "Predisposizione automatica Veltevio in corso…"
        };

        Label detail = new()
        {
            AutoSize = true,
            Location = new Point(48, 96),
            Font = new Font("Segoe UI", 10.5f),
            ForeColor = Color.FromArgb(203, 213, 225),
            Text = $"Il tuo ID Veltevio ({_formattedId}) è già attivo.\n" +
                   "Installazione automatica del componente grafico Microsoft Edge WebView2 Runtime…"
        };

        ProgressBar bar = new()
        {
            Location = new Point(48, 156),
            Size = new Size(420, 14),
            Style = ProgressBarStyle.Marquee,
            MarqueeAnimationSpeed = 25
        };

        panel.Controls.Add(title);
        panel.Controls.Add(detail);
        panel.Controls.Add(bar);

        Controls.Add(panel);
        panel.BringToFront();
        // Refresh paints the panel at once, because the install that follows runs before the UI
        // thread gets to a normal paint.
        Refresh();
        return panel;
    }

    /// <summary>
    /// Installa WebView2 in silenzio prima di aprire la finestra Chromium.
    /// Usa elevazione UAC autonoma (l'app non richiede piu admin all'avvio).
    /// </summary>
    private static async Task<bool> TryInstallEmbeddedWebView2RuntimeAsync()
    {
        // Returns true without extracting anything when a runtime is already available.
        if (IsWebView2RuntimeAvailable())
        {
            return true;
        }

        // The bootstrapper is embedded in the assembly; without the resource, installation is
        // skipped.
        await using Stream? resource = typeof(MainWindow).Assembly.GetManifestResourceStream(
            "Assets/MicrosoftEdgeWebview2Setup.exe");
        if (resource is null)
        {
            return false;
        }

        string setupDir = Path.Combine(Path.GetTempPath(), "Veltevio", "WebView2Bootstrap");
        Directory.CreateDirectory(setupDir);
        // The file name includes the process ID, so concurrent processes each write their own copy
        // of the installer.
        string setupExe = Path.Combine(setupDir, $"MicrosoftEdgeWebview2Setup-{Environment.ProcessId}.exe");

        try
        {
            // The stream is closed before the signature check and launch, so the file is complete
            // and not locked.
            await using (FileStream dst = new(setupExe, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                await resource.CopyToAsync(dst);
            }

            // Validiamo la firma dell'installer prima di lanciarlo come admin.
            if (!IndustrialVpnService.VerifyAuthenticodeSignature(setupExe, "Microsoft Corporation"))
            {
                return false;
            }

            using Process? silentProc = Process.Start(new ProcessStartInfo(setupExe, "/silent /install")
            {
                UseShellExecute = false,
                CreateNoWindow = true
            });
            // First a silent install without elevation; success is either exit code 0 or a runtime
            // detected afterwards.
            if (silentProc is not null)
            {
                await silentProc.WaitForExitAsync();
                // The availability check catches installs that finish with a non-zero exit code.
                if (silentProc.ExitCode == 0 || IsWebView2RuntimeAvailable())
                {
                    return true;
                }
            }

            // The runas retry happens only when the runtime is still missing and the process is
            // not elevated; if the UAC prompt is declined, Process.Start throws and the catch
            // below reports the current availability.
            if (!IsWebView2RuntimeAvailable() && !ServiceInstallationManager.IsRunningAsAdministrator())
            {
                using Process? elevatedProc = Process.Start(new ProcessStartInfo(setupExe, "/silent /install")
                {
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden
                });
                if (elevatedProc is not null)
                {
                    await elevatedProc.WaitForExitAsync();
                    // Exit code 0 or a detected runtime counts as success, as in the unelevated
                    // attempt.
                    return elevatedProc.ExitCode == 0 || IsWebView2RuntimeAvailable();
                }
            }

            // Reached when the process could not be started or elevation was skipped; the final
            // answer is whether a runtime exists now.
            return IsWebView2RuntimeAvailable();
        }
        catch
        {
            // Every failure, whether writing, checking the signature or launching, is reduced to a
            // plain availability check.
            return IsWebView2RuntimeAvailable();
        }
        finally
        {
            // The temporary installer is always deleted, whatever the outcome; a locked file is
            // left behind without error.
            try
            {
                if (File.Exists(setupExe))
                {
                    File.Delete(setupExe);
                }
            }
            catch
            {
                // Benigno: installer temporaneo.
            }
        }
    }

    /// <summary>
    /// After each navigation the page is told the current window state, since a freshly loaded page
    /// has not seen any earlier resize messages.
    /// </summary>
    private void OnWebViewNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        PostWindowStateToWebView();
    }

    /// <summary>
    /// Mirrors HTML fullscreen requests, such as a video going fullscreen, onto the window by
    /// resizing it to the monitor.
    /// </summary>
    private void OnWebViewFullScreenElementChanged(object? sender, object e)
    {
        if (_webView.CoreWebView2 is null || IsDisposed)
        {
            return;
        }

        bool enabled = _webView.CoreWebView2.ContainsFullScreenElement;
        SetFullScreen(enabled);
    }

    /// <summary>
    /// Posts {"type":"window_state","isMaximized":...,"isFullScreen":...} to the page; it does
    /// nothing before initialization and swallows errors from a WebView that is being torn down.
    /// </summary>
    private void PostWindowStateToWebView()
    {
        try
        {
            if (_webView.CoreWebView2 is null || IsDisposed)
            {
                return;
            }

            bool isMaximized = WindowState == FormWindowState.Maximized;
            // Anonymous-type property names become the JSON keys the page reads.
            string json = JsonSerializer.Serialize(new
            {
                type = "window_state",
                isMaximized,
                isFullScreen = _isFullScreen
            });
            _webView.CoreWebView2.PostWebMessageAsJson(json);
        }
        catch
        {
            // Fallback safety
        }
    }

    /// <summary>
    /// Fullscreen is emulated: the window goes Normal and takes the full monitor rectangle, and
    /// WM_GETMINMAXINFO also uses the monitor rectangle while _isFullScreen is set.
    /// </summary>
    private void SetFullScreen(bool enable)
    {
        // Calling with the current state does nothing; this also stops the loop when leaving
        // fullscreen triggers ContainsFullScreenElementChanged.
        if (IsDisposed || _isFullScreen == enable)
        {
            return;
        }

        if (enable)
        {
            // Minimized is stored as Normal, so leaving fullscreen never minimizes the window
            // again.
            _preFullScreenWindowState = WindowState == FormWindowState.Minimized ? FormWindowState.Normal : WindowState;
            // Saves the real Normal bounds: Bounds when Normal, and RestoreBounds when maximized
            // or minimized.
            _preFullScreenBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            _isFullScreen = true;

            // The flag and padding change before the move, so WM_GETMINMAXINFO and OnResize during
            // the move already see fullscreen.
            Padding = Padding.Empty;
            nint hMonitor = MonitorFromWindow(Handle, MONITOR_DEFAULTTONEAREST);
            MONITORINFO mi = new() { cbSize = Marshal.SizeOf(typeof(MONITORINFO)) };
            if (hMonitor != IntPtr.Zero && GetMonitorInfo(hMonitor, ref mi))
            {
                // The window must be Normal before Bounds is set, since a maximized window ignores
                // new bounds.
                if (WindowState != FormWindowState.Normal)
                {
                    WindowState = FormWindowState.Normal;
                }
                // The rectangle is the full monitor, taskbar area included; for example
                // (0,0)-(1920,1080) on the primary screen.
                Bounds = Rectangle.FromLTRB(mi.rcMonitor.Left, mi.rcMonitor.Top, mi.rcMonitor.Right, mi.rcMonitor.Bottom);
            }
            else
            {
                // When the Win32 monitor lookup fails, the Screen API gives the same rectangle.
                Screen screen = Screen.FromHandle(Handle);
                WindowState = FormWindowState.Normal;
                Bounds = screen.Bounds;
            }
        }
        else
        {
            // The flag is cleared first, so the fullscreen-changed event raised by exitFullscreen
            // below returns early.
            _isFullScreen = false;
            try
            {
                // An HTML element still in fullscreen is told to exit, so the page and the window
                // agree; a rejected promise is swallowed in script.
                if (_webView.CoreWebView2?.ContainsFullScreenElement == true)
                {
                    _ = _webView.CoreWebView2.ExecuteScriptAsync(
                        "if (document.fullscreenElement) { document.exitFullscreen().catch(()=>{}); }");
                }
            }
            catch
            {
                // Ignore
            }

            // Saved bounds smaller than the minimum size are ignored, and the window keeps its
            // current bounds.
            if (_preFullScreenBounds.Width >= MinimumSize.Width && _preFullScreenBounds.Height >= MinimumSize.Height)
            {
                Bounds = _preFullScreenBounds;
            }
            // State is restored after bounds, so a window that was maximized maximizes again, with
            // the saved Normal bounds as its restore size.
            WindowState = _preFullScreenWindowState;
            Padding = WindowState == FormWindowState.Maximized ? Padding.Empty : new Padding(ResizeBorderThickness);
        }

        PostWindowStateToWebView();
    }

    /// <summary>
    /// Starts a native window move from a mousedown in the page's title bar; ratioX is the cursor's
    /// horizontal position as a fraction of the title bar width.
    /// </summary>
    private void StartNativeTitleBarDrag(double ratioX)
    {
        if (_isFullScreen)
        {
            SetFullScreen(false);
        }

        // Dragging a maximized window first restores it under the cursor, keeping the cursor at
        // the same relative position in the title bar.
        if (WindowState == FormWindowState.Maximized)
        {
            Point screenCursor = Cursor.Position;
            // RestoreBounds smaller than the minimum size is replaced by the default 1280x820
            // size.
            Size restoreSize = RestoreBounds.Width >= MinimumSize.Width && RestoreBounds.Height >= MinimumSize.Height
                ? RestoreBounds.Size
                : new Size(1280, 820);
            Rectangle workArea = Screen.FromPoint(screenCursor).WorkingArea;
            // The ratio is clamped to 0.12–0.88 so the cursor never ends up at the very edge of
            // the restored window.
            double clampedRatio = Math.Clamp(ratioX, 0.12, 0.88);
            // Example: cursor X 1000, width 1280, ratio 0.5 gives 1000 − 640 = 360, then clamped
            // to [0, 1920 − 1280 = 640] on a 1920-wide work area, so the left edge is 360.
            int nextLeft = Math.Clamp(
                screenCursor.X - (int)Math.Round(restoreSize.Width * clampedRatio),
                workArea.Left,
                Math.Max(workArea.Left, workArea.Right - restoreSize.Width));
            // The top sits 16 pixels above the cursor, but never above the work area.
            int nextTop = Math.Max(workArea.Top, screenCursor.Y - 16);
            WindowState = FormWindowState.Normal;
            Padding = new Padding(ResizeBorderThickness);
            Bounds = new Rectangle(nextLeft, nextTop, restoreSize.Width, restoreSize.Height);
        }

        // Releasing capture and posting WM_NCLBUTTONDOWN with HTCAPTION hands the drag to Windows'
        // move loop, which also provides Snap.
        _ = ReleaseCapture();
        _ = SendMessage(Handle, WM_NCLBUTTONDOWN, HTCAPTION, 0);
    }

    /// <summary>
    /// No popup window is ever created; the request is dropped or the URL is opened in the default
    /// browser.
    /// </summary>
    private void OnWebViewNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // Handled is set before any check, so every early return still suppresses the popup.
        e.Handled = true;
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri? uri))
        {
            return;
        }

        // Only http and https links reach the shell; other schemes are dropped.
        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        try
        {
            // Links back to the local UI server (loopback on the same port) are dropped rather
            // than opened in an outside browser.
            if (Uri.TryCreate(_launchUrl, UriKind.Absolute, out Uri? appUri) &&
                uri.IsLoopback &&
                uri.Port == appUri.Port)
            {
                return;
            }

            // UseShellExecute opens the URL with the system's default browser.
            _ = Process.Start(new ProcessStartInfo(uri.AbsoluteUri)
            {
                UseShellExecute = true
            });
        }
        catch
        {
            // Ignore.
        }
    }

    /// <summary>
    /// Handles commands posted by the page's own title bar and the injected script; an unknown
    /// action or malformed JSON is ignored.
    /// </summary>
    private void OnWebViewMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(e.WebMessageAsJson);
            if (!doc.RootElement.TryGetProperty("action", out JsonElement actionProp))
            {
                return;
            }

            string? action = actionProp.GetString();
            switch (action)
            {
                // ratioX defaults to 0.5 (the centre) when it is missing or not a number.
                case "drag":
                    double ratioX = 0.5;
                    if (doc.RootElement.TryGetProperty("ratioX", out JsonElement ratioXProp) &&
                        ratioXProp.ValueKind == JsonValueKind.Number &&
                        ratioXProp.TryGetDouble(out double parsedRatioX))
                    {
                        ratioX = parsedRatioX;
                    }
                    StartNativeTitleBarDrag(ratioX);
                    break;
                // Fullscreen is left first so the saved bounds are restored before minimizing.
                case "minimize":
                    if (_isFullScreen)
                    {
                        SetFullScreen(false);
                    }
                    WindowState = FormWindowState.Minimized;
                    break;
                // In fullscreen the maximize button only leaves fullscreen; otherwise it toggles
                // maximize, setting padding on the side that avoids a layout with the wrong
                // border.
                case "maximize":
                    // SetFullScreen(false) already posts the new state, so the break skips a
                    // second post.
                    if (_isFullScreen)
                    {
                        SetFullScreen(false);
                        break;
                    }

                    if (WindowState == FormWindowState.Maximized)
                    {
                        WindowState = FormWindowState.Normal;
                        Padding = new Padding(ResizeBorderThickness);
                    }
                    else
                    {
                        // Padding is cleared before maximizing, so the maximized layout never
                        // shows the resize border.
                        Padding = Padding.Empty;
                        WindowState = FormWindowState.Maximized;
                    }
                    PostWindowStateToWebView();
                    break;
                case "toggle_fullscreen":
                    SetFullScreen(!_isFullScreen);
                    break;
                case "exit_fullscreen":
                    SetFullScreen(false);
                    break;
                // Hides again only a window that an incoming-connection notification opened by
                // itself; a window the user opened stays visible.
                case "consent_completed":
                    if (!_autoRestoredForIncomingConsent)
                    {
                        break;
                    }
                    _autoRestoredForIncomingConsent = false;
                    Hide();
                    break;
                // Close goes through OnWindowClosing, which usually hides to the tray instead of
                // closing.
                case "close":
                    Close();
                    break;
            }
        }
        catch
        {
            // Ignore malformed JSON from webview
        }
    }

    /// <summary>
    /// Shown when WebView2 cannot start; the text and the first button depend on whether a runtime
    /// exists, offering a reload or an install plus a browser-based console.
    /// </summary>
    private void ShowBrowserFallbackPanel(bool runtimeAlreadyPresent)
    {
        Controls.Remove(_webView);

        Panel fallback = new()
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(17, 19, 23),
            Padding = new Padding(48)
        };

        Label title = new()
        {
            AutoSize = true,
            Location = new Point(48, 48),
            Font = new Font("Segoe UI", 13, FontStyle.Bold),
            ForeColor = Color.FromArgb(241, 245, 249),
            Text = $"Veltevio attivo — Il tuo ID: {_formattedId}"
        };

        Label info = new()
        {
            AutoSize = true,
            Location = new Point(48, 86),
            Font = new Font("Segoe UI", 10),
            ForeColor = Color.FromArgb(148, 163, 184),
            Text = runtimeAlreadyPresent
                ? "Il componente grafico WebView2 era temporaneamente occupato all'avvio. Clicca per ricaricare l'interfaccia."
                : "Questo PC è offline e privo di WebView2 Runtime: usa Veltevio-Setup-x64.exe (con runtime offline incluso) oppure apri la console."
        };

        Button installBtn = new()
        {
            Location = new Point(48, 128),
            Size = new Size(280, 40),
            BackColor = Color.FromArgb(249, 115, 22),
            ForeColor = Color.FromArgb(17, 19, 24),
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 10, FontStyle.Bold),
            Text = runtimeAlreadyPresent ? "Ricarica interfaccia Veltevio" : "Installa WebView2 Runtime"
        };
        installBtn.FlatAppearance.BorderSize = 0;
        // Removes the panel, restores the borderless chrome and runs initialization again, which
        // installs the runtime first if it is still missing.
        installBtn.Click += async (_, _) =>
        {
            Controls.Remove(fallback);
            fallback.Dispose();
            FormBorderStyle = FormBorderStyle.None;
            Padding = WindowState == FormWindowState.Maximized ? Padding.Empty : new Padding(ResizeBorderThickness);
            RecreateWebViewControl();
            // The flag is set directly and the wrapper awaited, so a retry works even though
            // EnsureWebViewInitialized might refuse.
            _webViewInitStarted = true;
            await InitializeWebViewSafeAsync();
        };

        Button browserBtn = new()
        {
            Location = new Point(342, 128),
            Size = new Size(250, 40),
            BackColor = Color.FromArgb(27, 31, 39),
            ForeColor = Color.FromArgb(248, 250, 252),
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            Text = "Apri console nel browser"
        };
        browserBtn.FlatAppearance.BorderSize = 1;
        browserBtn.FlatAppearance.BorderColor = Color.FromArgb(42, 48, 62);
        // The console opens in an outside browser using the same tokenised loopback URL.
        browserBtn.Click += (_, _) => OpenAppModeOrSystemBrowser();

        fallback.Controls.Add(title);
        fallback.Controls.Add(info);
        fallback.Controls.Add(installBtn);
        fallback.Controls.Add(browserBtn);

        Controls.Add(fallback);
    }

    /// <summary>
    /// Opens the console in app mode in the first listed Chromium-based browser that exists, or
    /// falls back to the shell's default handler for the URL.
    /// </summary>
    private void OpenAppModeOrSystemBrowser()
    {
        try
        {
            // The candidates are checked in order, machine-wide installs before the per-user one.
            string[] candidates =
            [
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft", "Edge", "Application", "msedge.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft", "Edge", "Application", "msedge.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Google", "Chrome", "Application", "chrome.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Google", "Chrome", "Application", "chrome.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google", "Chrome", "Application", "chrome.exe")
            ];

            // --app opens a chromeless window at the initial window size of this form.
            foreach (string browser in candidates)
            {
                if (File.Exists(browser))
                {
                    _ = Process.Start(new ProcessStartInfo(browser, $"--app=\"{_launchUrl}\" --window-size=1280,820")
                    {
                        UseShellExecute = false
                    });
                    return;
                }
            }

            // With no candidate browser, the OS opens the URL in the default browser.
            _ = Process.Start(new ProcessStartInfo(_launchUrl) { UseShellExecute = true });
        }
        catch
        {
            // Ignore.
        }
    }

    /// <summary>
    /// Brings the window back from the tray or taskbar; clearing the suppression flag lets
    /// SetVisibleCore show it, and initialization starts if it was deferred.
    /// </summary>
    private void RestoreWindow(bool forceForeground = false)
    {
        // The flag must clear before Show, otherwise SetVisibleCore would keep the form hidden.
        _suppressInitialTrayShow = false;
        Opacity = 1;
        ShowInTaskbar = true;

        if (!Visible)
        {
            Show();
        }

        // ShowWindow restores the native minimized state before WindowState changes, which
        // restores the window to its previous bounds.
        if (WindowState == FormWindowState.Minimized)
        {
            _ = ShowWindow(Handle, SW_RESTORE);
            WindowState = FormWindowState.Normal;
        }

        // A window that started in the tray initializes WebView2 here, on its first restore.
        EnsureWebViewInitialized();

        if (forceForeground)
        {
            try
            {
                // Making the window TopMost for a moment helps SetForegroundWindow and Activate
                // bring it in front of other apps; finally always resets TopMost, so it never
                // stays on top.
                TopMost = true;
                BringToFront();
                _ = SetForegroundWindow(Handle);
                Activate();
            }
            catch
            {
                // Ignore focus race conditions.
            }
            finally
            {
                TopMost = false;
            }

            return;
        }

        Activate();
    }

    /// <summary>
    /// Decides between hiding to the tray and closing for real; only a real close unsubscribes
    /// events, stops the watcher and removes the tray icon.
    /// </summary>
    private void OnWindowClosing(object? sender, FormClosingEventArgs e)
    {
        // Mantiene la console nascosta in tray quando agent attivo, non chiude mai l'host.
        bool keepInTrayOnClose = _isServiceAttached || _startMinimizedToTray;
        // In local mode without a tray start, the window stays in the tray when the serialized
        // agent state contains a host role; a failure there leaves the close to proceed.
        if (!keepInTrayOnClose && _localAgent is not null)
        {
            try
            {
                // The check is a case-insensitive substring match on the JSON snapshot.
                keepInTrayOnClose = VeltevioJson.Serialize<object>(_localAgent.BuildFullStateSnapshot())
                    .Contains("\"role\":\"host\"", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // Keep modern UI on uncertainty.
            }
        }

        // Only a user-initiated close is turned into a hide; closes from a shutdown, the task
        // manager or the tray exit item go through.
        if (!_reallyExiting && keepInTrayOnClose && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            if (_isFullScreen)
            {
                SetFullScreen(false);
            }

            _autoRestoredForIncomingConsent = false;
            Hide();
            if (!_shownMinimizeHint)
            {
                _shownMinimizeHint = true;
                _trayIcon.ShowBalloonTip(
                    2500,
                    "Veltevio attivo in background",
                    "Veltevio continua a funzionare nella barra di sistema.",
                    ToolTipIcon.Info);
            }

            return;
        }

        // Unsubscribing stops agent and coordinator events from reaching a disposed form.
        if (_localAgent is not null)
        {
            _localAgent.NotificationRaised -= HandleNotification;
            _localAgent.ConsoleRestoreRequested -= OnAgentConsoleRestoreRequested;
        }

        if (_singleInstance is not null)
        {
            _singleInstance.RestoreRequested -= OnExternalSingleInstanceRestoreRequested;
        }
        // Cancelling ends the watcher loop at its next await.
        _bridgeWatcherCts?.Cancel();
        _trayIcon.Visible = false;
        _trayIcon.Dispose();
    }

    /// <summary>
    /// Loads the icon from the embedded resource, then from the Assets folder beside the app, and
    /// as a last resort draws one in code.
    /// </summary>
    private static Icon LoadOfficialVeltevioIcon()
    {
        try
        {
            using Stream? resource = typeof(MainWindow).Assembly.GetManifestResourceStream("Assets/veltevio.ico");
            if (resource is not null)
            {
                return new Icon(resource);
            }

            // Reached only when the embedded resource is missing.
            string path = Path.Combine(AppContext.BaseDirectory, "Assets", "veltevio.ico");
            if (File.Exists(path))
            {
                return new Icon(path);
            }
        }
#pragma warning disable ERP022
        catch
        {
            // Fallback per PC moderni o asset mancanti
        }
#pragma warning restore ERP022

        using Bitmap bitmap = new(64, 64);
        // Fallback art: an orange filled circle with two rounded white strokes on a 64x64
        // transparent bitmap.
        using (Graphics graphics = Graphics.FromImage(bitmap))
        {
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            graphics.Clear(Color.Transparent);
            using SolidBrush brush = new(Color.FromArgb(249, 115, 22));
            graphics.FillEllipse(brush, 4, 4, 56, 56);
            using Pen pen = new(Color.White, 6f) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round };
            graphics.DrawLine(pen, 18, 21, 46, 21);
            graphics.DrawLine(pen, 32, 21, 32, 46);
        }

        // GetHicon creates an unmanaged icon handle that Icon.FromHandle does not take ownership
        // of.
        nint handle = bitmap.GetHicon();
        try
        {
            using Icon icon = Icon.FromHandle(handle);
            // The clone owns its own copy, so the handle can be freed in finally while the
            // returned Icon stays valid.
            return (Icon)icon.Clone();
        }
        finally
        {
            _ = DestroyIcon(handle);
        }
    }
}
