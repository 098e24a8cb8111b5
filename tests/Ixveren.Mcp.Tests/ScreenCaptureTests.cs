using System.Drawing;
using System.Drawing.Imaging;
using Ixveren.Mcp.Desktop;
using Xunit;

namespace Ixveren.Mcp.Tests;

public class ScreenCaptureTests
{
    private static Bitmap Filled(int width, int height, Color color)
    {
        var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        using Graphics graphics = Graphics.FromImage(bitmap);
        graphics.Clear(color);
        return bitmap;
    }

    [Fact]
    public void ChangeCountsOnlyPastTheTolerance()
    {
        using Bitmap before = Filled(4, 4, Color.FromArgb(100, 100, 100));
        using Bitmap within = Filled(4, 4, Color.FromArgb(100, 116, 100));
        using Bitmap past = Filled(4, 4, Color.FromArgb(100, 117, 100));
        var all = new Rectangle(0, 0, 4, 4);

        Assert.Equal(0.0, ScreenCapture.ChangedFraction(before, within, all));
        Assert.Equal(1.0, ScreenCapture.ChangedFraction(before, past, all));
    }

    [Fact]
    public void RegionIsClampedToTheCapture()
    {
        using Bitmap before = Filled(4, 4, Color.Black);
        using Bitmap after = Filled(4, 4, Color.Black);
        after.SetPixel(3, 3, Color.White);

        // Only the 2x2 corner of the 4x4 region lies inside the capture, and one of its 4 pixels changed.
        Assert.Equal(0.25, ScreenCapture.ChangedFraction(before, after, new Rectangle(2, 2, 4, 4)));
        Assert.Throws<ArgumentException>(() =>
            ScreenCapture.ChangedFraction(before, after, new Rectangle(10, 10, 4, 4)));
    }

    [Fact]
    public void CapturesOfDifferentSizesAreRefused()
    {
        using Bitmap before = Filled(4, 4, Color.Black);
        using Bitmap after = Filled(5, 4, Color.Black);

        Assert.Throws<InvalidOperationException>(() =>
            ScreenCapture.ChangedFraction(before, after, new Rectangle(0, 0, 4, 4)));
    }
}
