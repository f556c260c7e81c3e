// Stands in for the Windows monitor enumeration (user32 EnumDisplayMonitors/GetMonitorInfo) and
// cursor query (user32 GetCursorInfo) of ScreenCaptureService: it reads the size of the X display
// named by DISPLAY (e.g. Xvfb) and the pointer position through libX11.
using System.Runtime.InteropServices;
using Veltevio.Core.Protocol;

namespace Veltevio.Host.Platform;

public static class XDisplayMonitors
{
    private const string LibX11 = "libX11.so.6";

    /// <summary>
    /// One monitor covering the default screen of the X display, or none when DISPLAY is unset or
    /// the display cannot be opened.
    /// </summary>
    public static MonitorDescriptor[] GetMonitors()
    {
        var display = Open();
        if (display == IntPtr.Zero) return Array.Empty<MonitorDescriptor>();
        try
        {
            int screen = XDefaultScreen(display);
            var name = Environment.GetEnvironmentVariable("DISPLAY")!;
            return new[] { new MonitorDescriptor(0, name, 0, 0, XDisplayWidth(display, screen), XDisplayHeight(display, screen), true) };
        }
        finally { XCloseDisplay(display); }
    }

    /// <summary>Pointer position in root-window pixels; false without a display or pointer.</summary>
    public static bool TryGetCursorPosition(out int x, out int y)
    {
        x = 0;
        y = 0;
        var display = Open();
        if (display == IntPtr.Zero) return false;
        try { return XQueryPointer(display, XDefaultRootWindow(display), out _, out _, out x, out y, out _, out _, out _); }
        finally { XCloseDisplay(display); }
    }

    private static IntPtr Open()
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"))) return IntPtr.Zero;
        try { return XOpenDisplay(IntPtr.Zero); }
        catch (DllNotFoundException) { return IntPtr.Zero; }
    }

    [DllImport(LibX11)] private static extern IntPtr XOpenDisplay(IntPtr displayName);
    [DllImport(LibX11)] private static extern int XCloseDisplay(IntPtr display);
    [DllImport(LibX11)] private static extern int XDefaultScreen(IntPtr display);
    [DllImport(LibX11)] private static extern IntPtr XDefaultRootWindow(IntPtr display);
    [DllImport(LibX11)] private static extern int XDisplayWidth(IntPtr display, int screen);
    [DllImport(LibX11)] private static extern int XDisplayHeight(IntPtr display, int screen);

    [DllImport(LibX11)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool XQueryPointer(IntPtr display, IntPtr window, out IntPtr rootReturn, out IntPtr childReturn,
        out int rootX, out int rootY, out int winX, out int winY, out uint mask);
}
