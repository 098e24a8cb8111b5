using System;
using System.Drawing;

namespace Ixveren.Mcp.Desktop;

/// <summary>
/// One capture of the virtual desktop. Bitmap pixel (0,0) is desktop point (OriginX, OriginY).
/// Disposing the result disposes the bitmap.
/// </summary>
public sealed class ScreenCaptureResult : IDisposable
{
    public required Bitmap Bitmap { get; init; }
    public int OriginX { get; init; }
    public int OriginY { get; init; }
    public string ActiveWindowTitle { get; init; } = string.Empty;
    public IntPtr ActiveWindowHandle { get; init; }
    /// <summary>The DPI of the display under the foreground window.</summary>
    public uint Dpi { get; init; }

    public int Width => Bitmap.Width;
    public int Height => Bitmap.Height;
    public double Scale => DisplayInfo.ToScale(Dpi);

    public void Dispose() => Bitmap.Dispose();
}
