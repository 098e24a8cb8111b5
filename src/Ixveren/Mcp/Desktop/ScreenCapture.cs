using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace Ixveren.Mcp.Desktop;

/// <summary>Captures the virtual desktop and measures what changes between captures.</summary>
public static class ScreenCapture
{
    /// <summary>
    /// Copies the full virtual desktop with a single BitBlt. CAPTUREBLT is included
    /// so layered windows (WS_EX_LAYERED) are part of the frame too.
    /// </summary>
    /// <remarks>
    /// BitBlt takes physical desktop pixels. The 96 dpi set on the bitmap below only
    /// records a resolution in the header rather than resampling anything.
    /// </remarks>
    public static ScreenCaptureResult Capture()
    {
        const uint SrcCopy = 0x00CC0020;
        const uint CaptureBlt = 0x40000000;

        ScreenBounds virtualScreen = DisplayInfo.GetVirtualScreen();
        WindowSnapshot? foreground = WindowInfo.GetForegroundOrNull();

        // DPI of the display under the foreground window, not of some global
        // "the machine" notion; with two monitors at different scaling the two
        // can differ, and it is the foreground one the agent is looking at.
        uint dpi = DisplayInfo.GetWindowDpi(foreground?.Handle ?? IntPtr.Zero);

        // Format32bppRgb carries no alpha channel, so the captured frame has nothing to blend when
        // it is saved or compared.
        var bitmap = new Bitmap(virtualScreen.Width, virtualScreen.Height, PixelFormat.Format32bppRgb);

        // GDI + stamps a DPI into the header even when it is not used for scaling;
        // pin it to 96 so a tool reading the PNG does not infer a scaled capture.
        bitmap.SetResolution(96f, 96f);

        // GetDC(NULL) hands out a shared screen DC that has to go back through ReleaseDC, which is
        // why the finally below releases it even when the blit fails.
        IntPtr screenDc = NativeMethods.GetDC(IntPtr.Zero); // NULL window = the whole virtual desktop
        if (screenDc == IntPtr.Zero)
        {
            // The bitmap is disposed before throwing because the caller never receives it and
            // nothing else holds a reference to it.
            bitmap.Dispose();
            throw new Win32Exception(Marshal.GetLastWin32Error(),
                "GetDC(NULL) failed; cannot capture the desktop.");
        }

        try
        {
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                // No scaling happens in this blit, so avoid GDI+'s default
                // interpolation and color conversion altogether instead of asking for high quality.
                graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                // The HDC from GetHdc locks the Graphics object until ReleaseHdc is called, so no
                // GDI+ drawing is allowed in between and the release lives in its own finally.
                IntPtr destDc = graphics.GetHdc();
                try
                {
                    // The source coordinates are the virtual-screen origin, which can be negative
                    // when a monitor sits left of or above the primary one. Destination pixel
                    // (0,0) therefore maps to (OriginX, OriginY) on the desktop.
                    bool ok = NativeMethods.BitBlt(
                        destDc, 0, 0, virtualScreen.Width, virtualScreen.Height,
                        screenDc, virtualScreen.X, virtualScreen.Y, SrcCopy | CaptureBlt);
                    if (!ok)
                        throw new Win32Exception(Marshal.GetLastWin32Error(),
                            $"BitBlt failed while capturing {virtualScreen.Width}x{virtualScreen.Height} " +
                            $"at virtual origin ({virtualScreen.X},{virtualScreen.Y}).");
                }
                finally
                {
                    graphics.ReleaseHdc(destDc);
                }
            }
        }
        catch
        {
            // On any failure the bitmap is disposed and the exception rethrown, so only a
            // successful capture returns an undisposed bitmap.
            bitmap.Dispose();
            throw;
        }
        finally
        {
            NativeMethods.ReleaseDC(IntPtr.Zero, screenDc);
        }

        // The caller takes ownership of Bitmap and has to dispose it. OriginX and OriginY are
        // needed to turn bitmap pixels back into desktop coordinates.
        return new ScreenCaptureResult
        {
            Bitmap = bitmap,
            OriginX = virtualScreen.X,
            OriginY = virtualScreen.Y,
            ActiveWindowTitle = foreground?.Title ?? string.Empty,
            ActiveWindowHandle = foreground?.Handle ?? IntPtr.Zero,
            Dpi = dpi,
        };
    }

    /// <summary>Writes the capture to disk as a PNG, creating the directory if needed.</summary>
    public static void SavePng(Bitmap bitmap, string path)
    {
        string? directory = Path.GetDirectoryName(path);
        // A bare file name has no directory part, and creating an empty path would throw, so that
        // case is skipped.
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);
        bitmap.Save(path, ImageFormat.Png);
    }

    /// <summary>
    /// How much of <paramref name="region"/> differs between two captures, as a
    /// fraction of its pixels in <c>[0, 1]</c>.
    /// </summary>
    /// <param name="channelTolerance">
    /// A pixel counts as changed if any of its B, G or R channels differs by more
    /// than this much, so antialiasing and compression dither do not register as
    /// change. 16 of 255 discards sub-7% noise per channel.
    /// </param>
    public static unsafe double ChangedFraction(
        Bitmap before, Bitmap after, Rectangle region, byte channelTolerance = 16)
    {
        if (before.Width != after.Width || before.Height != after.Height)
            throw new InvalidOperationException(
                $"Cannot compare captures of different sizes ({before.Width}x{before.Height} vs " +
                $"{after.Width}x{after.Height}). The display configuration changed during the wait.");

        // With the same instance locked twice, the second LockBits would fail, so an identical
        // object returns zero change straight away.
        if (ReferenceEquals(before, after))
            return 0.0;

        var full = new Rectangle(0, 0, before.Width, before.Height);

        // Clamp rather than throw: a region that merely pokes off-screen
        // should still be usable.
        Rectangle clamped = Rectangle.Intersect(region, full);
        if (clamped.Width <= 0 || clamped.Height <= 0)
            throw new ArgumentException(
                $"The comparison region {region} is empty after clamping to the {before.Width}x{before.Height} capture.");

        // Both bitmaps are locked in full at 32bpp ARGB so every row is 4 bytes per pixel whatever
        // the source format, and the x * 4 offset holds for both.
        BitmapData a = before.LockBits(full, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        BitmapData b = after.LockBits(full, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            long changed = 0;
            long total = (long)clamped.Width * clamped.Height;

            for (int y = clamped.Top; y < clamped.Bottom; y++)
            {
                // The stride can include padding, so rows are addressed through Stride rather than
                // Width * 4. The long math avoids int overflow on tall captures.
                byte* rowA = (byte*)a.Scan0 + (long)y * a.Stride;
                byte* rowB = (byte*)b.Scan0 + (long)y * b.Stride;

                for (int x = clamped.Left; x < clamped.Right; x++)
                {
                    long offset = x * 4L; // BGRA
                    int d0 = Math.Abs(rowA[offset] - rowB[offset]);
                    int d1 = Math.Abs(rowA[offset + 1] - rowB[offset + 1]);
                    int d2 = Math.Abs(rowA[offset + 2] - rowB[offset + 2]);

                    // Only B, G and R are compared; alpha is ignored. With the default tolerance
                    // of 16, a channel moving from 100 to 117 counts as a change and 100 to 116
                    // does not.
                    if (d0 > channelTolerance || d1 > channelTolerance || d2 > channelTolerance)
                        changed++;
                }
            }

            // After the clamp check above, total is always positive, so the division cannot be by
            // zero.
            return total == 0 ? 0.0 : (double)changed / total;
        }
        finally
        {
            // If the second LockBits throws, this finally is never reached and the first lock
            // stays held.
            before.UnlockBits(a);
            after.UnlockBits(b);
        }
    }
}
