using System.Runtime.InteropServices;

namespace PaiJuDaShi.Windows;

/// The window the user picked to capture.
internal sealed record WindowChoice(IntPtr Handle, string Title)
{
    public override string ToString() => Title;
}

/// Win32 calls about top-level windows.
internal static class NativeWindows
{
    private const int ExtendedFrameBounds = 9;

    private struct Rect { public int Left, Top, Right, Bottom; }
    private struct Point { public int X, Y; }
    private delegate bool EnumWindowsProc(IntPtr handle, IntPtr parameter);

    /// <summary>The window still exists and is not minimized, so its capture shows it.</summary>
    public static bool IsUsable(IntPtr handle) => IsWindow(handle) && !IsIconic(handle);

    /// <summary>
    /// The client area inside a captured frame of the window, which covers its extended frame
    /// bounds. Without those bounds the whole frame counts as client.
    /// </summary>
    public static (int X, int Y, int Width, int Height) FrameClient(IntPtr handle, int width, int height)
    {
        var origin = new Point();
        if (DwmGetWindowAttribute(handle, ExtendedFrameBounds, out var frame, Marshal.SizeOf<Rect>()) != 0 ||
            !GetClientRect(handle, out var client) || !ClientToScreen(handle, ref origin))
            return (0, 0, width, height);
        var x = Math.Clamp(origin.X - frame.Left, 0, width);
        var y = Math.Clamp(origin.Y - frame.Top, 0, height);
        return (x, y, Math.Clamp(client.Right, 0, width - x), Math.Clamp(client.Bottom, 0, height - y));
    }

    /// <summary>The visible top-level windows with a title, to pick the game's from.</summary>
    public static IReadOnlyList<WindowChoice> List()
    {
        var windows = new List<WindowChoice>();
        EnumWindows((handle, _) =>
        {
            var title = new char[GetWindowTextLength(handle) + 1];
            if (IsWindowVisible(handle) && title.Length > 1)
                windows.Add(new(handle, new string(title, 0, GetWindowText(handle, title, title.Length))));
            return true;
        }, IntPtr.Zero);
        return windows;
    }

    [DllImport("user32.dll")] private static extern bool IsWindow(IntPtr handle);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr handle);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr handle);
    [DllImport("user32.dll")] private static extern bool GetClientRect(IntPtr handle, out Rect rect);
    [DllImport("user32.dll")] private static extern bool ClientToScreen(IntPtr handle, ref Point point);
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr parameter);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowTextLength(IntPtr handle);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr handle, char[] text, int length);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(IntPtr handle, int attribute, out Rect value, int size);
}
