using Veltevio.Core.Protocol;
#if !WINDOWS
using Veltevio.Host.Platform;
#endif

namespace Veltevio.Host.Native;

/// <summary>
/// The operating-system side of input injection. Positions are absolute pixels on the virtual
/// desktop. Buttons use the browser numbering: 0 left, 1 middle, 2 right, 3 back (X1), 4 forward
/// (X2). Keys are Windows virtual-key codes and/or keyboard scan codes (0xE0xx for extended keys).
/// </summary>
public interface IInputBackend
{
    void MoveMouse(int x, int y);
    void MouseButton(int button, bool down);
    /// <summary>Vertical wheel, Windows convention: 120 per notch, positive scrolls up.</summary>
    void MouseWheel(int delta);
    void Key(int virtualKey, int scanCode, bool down);
    void TypeText(string text);
}

/// <summary>
/// Turns <see cref="RemoteInputMessage"/>s into backend calls. Kind values:
/// <list type="bullet">
/// <item><c>mousemove</c>: pointer to NormX/NormY (0..1) on the monitor whose Index is MonitorIndex.</item>
/// <item><c>mousedown</c> / <c>mouseup</c>: pointer to NormX/NormY, then Button pressed/released.</item>
/// <item><c>wheel</c>: pointer to NormX/NormY, then WheelDelta (see <see cref="IInputBackend.MouseWheel"/>).</item>
/// <item><c>keydown</c> / <c>keyup</c>: VirtualKey and/or ScanCode (KeyCode is informative only).</item>
/// <item><c>text</c>: UnicodeText typed as characters.</item>
/// </list>
/// Mouse kinds on an unknown monitor, keys with neither code and unknown kinds are ignored. Pressed
/// buttons and keys are tracked so <see cref="ReleaseAllPressedInputs"/> releases exactly those.
/// </summary>
public sealed class NativeInputInjector
{
    private readonly object _sync = new();
    private readonly HashSet<int> _pressedButtons = new();
    private readonly HashSet<(int VirtualKey, int ScanCode)> _pressedKeys = new();

    public NativeInputInjector(IInputBackend? backend)
    {
#if WINDOWS
        Backend = backend ?? new Win32InputBackend();
#else
        Backend = backend ?? (OperatingSystem.IsWindows() ? new Win32InputBackend() : new LoggingInputBackend());
#endif
    }

    public IInputBackend Backend { get; }

    /// <summary>
    /// Applies one message. <paramref name="allowMouse"/> gates the mouse kinds and
    /// <paramref name="allowKeyboard"/> the key and text kinds; gated messages are dropped.
    /// </summary>
    public void ApplyInput(bool allowMouse, bool allowKeyboard, MonitorDescriptor[] monitors, RemoteInputMessage input)
    {
        lock (_sync)
        {
            switch (input.Kind)
            {
                case "mousemove" or "mousedown" or "mouseup" or "wheel" when allowMouse:
                    var monitor = Array.Find(monitors, m => m.Index == input.MonitorIndex);
                    if (monitor is null || monitor.Width <= 0 || monitor.Height <= 0) return;
                    Backend.MoveMouse(ToPixel(monitor.X, monitor.Width, input.NormX), ToPixel(monitor.Y, monitor.Height, input.NormY));
                    if (input.Kind == "mousedown")
                    {
                        _pressedButtons.Add(input.Button);
                        Backend.MouseButton(input.Button, true);
                    }
                    else if (input.Kind == "mouseup")
                    {
                        _pressedButtons.Remove(input.Button);
                        Backend.MouseButton(input.Button, false);
                    }
                    else if (input.Kind == "wheel" && input.WheelDelta != 0)
                    {
                        Backend.MouseWheel(input.WheelDelta);
                    }
                    break;
                case "keydown" or "keyup" when allowKeyboard && (input.VirtualKey != 0 || input.ScanCode != 0):
                    var down = input.Kind == "keydown";
                    if (down) _pressedKeys.Add((input.VirtualKey, input.ScanCode));
                    else _pressedKeys.Remove((input.VirtualKey, input.ScanCode));
                    Backend.Key(input.VirtualKey, input.ScanCode, down);
                    break;
                case "text" when allowKeyboard && !string.IsNullOrEmpty(input.UnicodeText):
                    Backend.TypeText(input.UnicodeText);
                    break;
            }
        }
    }

    /// <summary>Releases every key and button pressed through this injector and not yet released.</summary>
    public void ReleaseAllPressedInputs()
    {
        lock (_sync)
        {
            foreach (var (virtualKey, scanCode) in _pressedKeys)
                Backend.Key(virtualKey, scanCode, false);
            foreach (var button in _pressedButtons)
                Backend.MouseButton(button, false);
            _pressedKeys.Clear();
            _pressedButtons.Clear();
        }
    }

    /// <summary>Maps a 0..1 position to a pixel inside [origin, origin + size - 1].</summary>
    internal static int ToPixel(int origin, int size, double normalized)
        => origin + Math.Clamp((int)Math.Round(normalized * size), 0, size - 1);
}
