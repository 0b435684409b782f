/*
 * Stand-in for CefSharp's input events (CefSharp is not served here): key and mouse events as a
 * browser host receives them.
 */
namespace CefSharp;

[Flags]
public enum CefEventFlags
{
    None = 0,
    ShiftDown = 1 << 1,
    ControlDown = 1 << 2,
    AltDown = 1 << 3,
    LeftMouseButton = 1 << 4,
    RightMouseButton = 1 << 6,
}

public enum KeyEventType { RawKeyDown, KeyDown, KeyUp, Char }

public enum MouseButtonType { Left, Middle, Right }

public struct KeyEvent
{
    public KeyEventType Type { get; set; }
    public int WindowsKeyCode { get; set; }
    public int NativeKeyCode { get; set; }
    public CefEventFlags Modifiers { get; set; }
}

public readonly record struct MouseEvent(int X, int Y, CefEventFlags Modifiers);
