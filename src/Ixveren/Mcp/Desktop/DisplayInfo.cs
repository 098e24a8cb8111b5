using System;

namespace Ixveren.Mcp.Desktop;

/// <summary>A rectangle of the desktop in physical pixels; X and Y can be negative.</summary>
public readonly record struct ScreenBounds(int X, int Y, int Width, int Height);

/// <summary>DPI awareness, the virtual-screen geometry and the DPI of displays and windows.</summary>
public static class DisplayInfo
{
    private const int SmXVirtualScreen = 76;
    private const int SmYVirtualScreen = 77;
    private const int SmCxVirtualScreen = 78;
    private const int SmCyVirtualScreen = 79;

    /// <summary>DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2.</summary>
    private static readonly IntPtr PerMonitorAwareV2 = new(-4);

    /// <summary>
    /// Makes the process per-monitor DPI aware, so window rects, captures and cursor positions are
    /// all physical pixels. A second call, or a manifest that already set it, fails harmlessly.
    /// </summary>
    public static void EnsureDpiAwareness()
    {
        NativeMethods.SetProcessDpiAwarenessContext(PerMonitorAwareV2);
    }

    /// <summary>The bounding rectangle of every monitor together.</summary>
    public static ScreenBounds GetVirtualScreen() => new(
        NativeMethods.GetSystemMetrics(SmXVirtualScreen),
        NativeMethods.GetSystemMetrics(SmYVirtualScreen),
        NativeMethods.GetSystemMetrics(SmCxVirtualScreen),
        NativeMethods.GetSystemMetrics(SmCyVirtualScreen));

    /// <summary>The DPI of the primary display.</summary>
    public static uint GetPrimaryDpi() => NativeMethods.GetDpiForSystem();

    /// <summary>The DPI of the display a window is on, or the primary one when there is no window.</summary>
    public static uint GetWindowDpi(IntPtr hwnd)
    {
        uint dpi = hwnd == IntPtr.Zero ? 0 : NativeMethods.GetDpiForWindow(hwnd);
        return dpi == 0 ? GetPrimaryDpi() : dpi;
    }

    /// <summary>The scale factor of a DPI against the 96 DPI baseline, e.g. 144 gives 1.5.</summary>
    public static double ToScale(uint dpi) => dpi / 96.0;

    /// <summary>A scale factor as text, e.g. "1.25 (125%)".</summary>
    public static string FormatScale(double scale) =>
        FormattableString.Invariant($"{scale:0.##} ({scale * 100:0}%)");

    /// <summary>The virtual screen and the primary DPI, one fact a line.</summary>
    public static string Describe()
    {
        ScreenBounds screen = GetVirtualScreen();
        uint dpi = GetPrimaryDpi();
        return string.Join(Environment.NewLine, new[]
        {
            $"virtual screen: x={screen.X}, y={screen.Y}, w={screen.Width}, h={screen.Height}",
            $"primary dpi: {dpi} (scale {FormatScale(ToScale(dpi))})",
        });
    }
}
