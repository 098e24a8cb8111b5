/*
 * Plain data classes for a UI Automation capture, serialized to JSON. UiaCaptureResult is the root
 * and holds the DPI and scale, the click point, the foreground window, the element under the
 * point, the full tree and a list of interactive elements. UiaNode nests through Children to form
 * the tree.
 */
using System.Text.Json.Serialization;

namespace Ixveren.Mcp.Uia;

/// <summary>
/// A capture-time UI Automation tree, serialized as the native ML
/// uia_XXXX_N.json file (framework/elementFromPoint/uiTree at the root).
/// </summary>
public sealed class UiaBounds
{
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
}

public sealed class UiaPoint
{
    public int X { get; set; }
    public int Y { get; set; }
}

public sealed class UiaWindowSnapshot
{
    public string? Title { get; set; }
    public string? ClassName { get; set; }
    public int ProcessId { get; set; }
    public string? ProcessName { get; set; }
    public UiaBounds? Bounds { get; set; }
}

public sealed class UiaNode
{
    public string? Name { get; set; }
    public string? ControlType { get; set; }
    public string? AutomationId { get; set; }
    public string? ClassName { get; set; }
    public bool IsEnabled { get; set; }
    public UiaBounds? Bounds { get; set; }
    public List<string> Patterns { get; set; }
    public string? Value { get; set; }
    public List<UiaNode> Children { get; set; }
}

public sealed class UiaCaptureResult
{
    public string Framework { get; set; } = "UIAutomation";
    public bool UiaAvailable { get; set; }
    public string? Error { get; set; }
    public int Dpi { get; set; }
    public double Scale { get; set; }
    public long CaptureTime { get; set; }
    public UiaPoint? ClickPoint { get; set; }
    public UiaWindowSnapshot? ForegroundWindow { get; set; }
    public UiaNode? ElementFromPoint { get; set; }
    public UiaNode? UiTree { get; set; }
    public List<UiaNode> InteractiveElements { get; set; }

    /// <summary>
    /// Builds a failed capture carrying only the error and display scaling. DPI falls back to 96 if
    /// the lookup throws, and Scale is dpi/96 rounded to four places: 144 gives 1.5 and 120 gives
    /// 1.25.
    /// </summary>
    public static UiaCaptureResult Unavailable(string error)
    {
        int dpi = 96;
        try { dpi = (int)Desktop.DisplayInfo.GetPrimaryDpi(); } catch { }
        return new UiaCaptureResult
        {
            UiaAvailable = false,
            Error = error,
            Dpi = dpi,
            Scale = Math.Round(dpi / 96.0, 4),
        };
    }
}
