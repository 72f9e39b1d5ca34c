using System.Runtime.InteropServices;

namespace Rentaro.Wpf;

/// <summary>
/// Answers WM_GETMINMAXINFO for a borderless window, so that maximizing fills the work area of the
/// window's monitor instead of covering the taskbar, and resizing stops at the minimum size.
/// </summary>
internal static class MonitorBounds
{
    [StructLayout(LayoutKind.Sequential)] private struct NativePoint { public int X, Y; }
    [StructLayout(LayoutKind.Sequential)] private struct NativeRect { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)] private struct MinMaxInfo { public NativePoint Reserved, MaxSize, MaxPosition, MinTrackSize, MaxTrackSize; }
    [StructLayout(LayoutKind.Sequential)] private struct MonitorInfo { public int Size; public NativeRect Monitor, Work; public uint Flags; }

    [DllImport("user32.dll")] private static extern IntPtr MonitorFromWindow(IntPtr window, uint flags);
    [DllImport("user32.dll")] private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);

    /// <summary>
    /// Sizes are device pixels. Positions are relative to the monitor, so a taskbar on the left or
    /// top moves the maximized window past it.
    /// </summary>
    public static void Apply(IntPtr hwnd, IntPtr lParam, int minWidth, int minHeight)
    {
        var info = Marshal.PtrToStructure<MinMaxInfo>(lParam);
        // 2 is MONITOR_DEFAULTTONEAREST, so a window between monitors still gets one.
        var monitor = MonitorFromWindow(hwnd, 2);
        var bounds = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
        if (monitor != IntPtr.Zero && GetMonitorInfo(monitor, ref bounds))
        {
            info.MaxPosition = new NativePoint { X = bounds.Work.Left - bounds.Monitor.Left, Y = bounds.Work.Top - bounds.Monitor.Top };
            info.MaxSize = new NativePoint { X = bounds.Work.Right - bounds.Work.Left, Y = bounds.Work.Bottom - bounds.Work.Top };
        }
        info.MinTrackSize = new NativePoint { X = minWidth, Y = minHeight };
        Marshal.StructureToPtr(info, lParam, false);
    }
}
