// Stand-in for Windows SendInput (Win32InputBackend): instead of moving the real pointer or
// pressing keys, it records each injected event in a list that can be read (Events) and writes a
// log line with the pixel position, button and key.
using Veltevio.Host.Native;

namespace Veltevio.Host.Platform;

/// <summary>
/// One injected event. Kind uses the RemoteInputMessage kinds; X/Y is the pointer position when
/// the event was injected.
/// </summary>
public sealed record InjectedInputEvent(string Kind, int X, int Y, int Button = 0, int WheelDelta = 0, int VirtualKey = 0, int ScanCode = 0, string? Text = null);

public sealed class LoggingInputBackend : IInputBackend
{
    // Keeps a long session from growing the list without end; only the newest events stay.
    private const int MaxEvents = 10_000;

    private readonly object _sync = new();
    private readonly List<InjectedInputEvent> _events = new();
    private int _x, _y;

    public InjectedInputEvent[] Events
    {
        get { lock (_sync) return _events.ToArray(); }
    }

    public void MoveMouse(int x, int y)
    {
        lock (_sync) (_x, _y) = (x, y);
        Record(new InjectedInputEvent("mousemove", x, y));
    }

    public void MouseButton(int button, bool down) => Record(new InjectedInputEvent(down ? "mousedown" : "mouseup", _x, _y, Button: button));

    public void MouseWheel(int delta) => Record(new InjectedInputEvent("wheel", _x, _y, WheelDelta: delta));

    public void Key(int virtualKey, int scanCode, bool down) => Record(new InjectedInputEvent(down ? "keydown" : "keyup", _x, _y, VirtualKey: virtualKey, ScanCode: scanCode));

    public void TypeText(string text) => Record(new InjectedInputEvent("text", _x, _y, Text: text));

    private void Record(InjectedInputEvent e)
    {
        lock (_sync)
        {
            if (_events.Count >= MaxEvents) _events.RemoveAt(0);
            _events.Add(e);
        }
        Console.WriteLine($"[input] {e.Kind} x={e.X} y={e.Y} button={e.Button} wheel={e.WheelDelta} vk=0x{e.VirtualKey:X2} scan=0x{e.ScanCode:X2}{(e.Text is null ? "" : " text=" + e.Text)}");
    }
}
