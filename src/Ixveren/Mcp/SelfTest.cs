using System.Drawing;
using System.Drawing.Imaging;
using Ixveren.Mcp.Desktop;
using Ixveren.Mcp.Runs;

namespace Ixveren.Mcp;

/// <summary>
/// Offline smoke test: captures the virtual screen, saves a PNG, writes a
/// synthetic <c>click</c> row into a temp recorder run dir, and validates it
/// against the Cartographer contract. Sends no real input events of any
/// kind, so it is safe to run on any developer machine.
/// </summary>
public static class SelfTest
{
    /// <summary>
    /// Returns 0 when every step passes and 1 on a validation failure or any exception, so callers
    /// can use the exit code.
    /// </summary>
    public static int Run()
    {
        Console.WriteLine("Ixveren.Mcp --self-test");
        Console.WriteLine("=======================");

        try
        {
            DisplayInfo.EnsureDpiAwareness();
            Console.WriteLine("[1/5] DPI awareness");
            Console.WriteLine(Indent(DisplayInfo.Describe()));
            ScreenBounds virtualScreen = DisplayInfo.GetVirtualScreen();
            double primaryScale = DisplayInfo.ToScale(
                DisplayInfo.GetPrimaryDpi());
            Console.WriteLine("      primary scale factor: " + DisplayInfo.FormatScale(primaryScale));

            string tempRoot = Path.GetTempPath();
            // The millisecond timestamp gives each run its own directory, so repeated runs do not
            // overwrite each other.
            string runsRoot = Path.Combine(tempRoot, "ixveren_mcp_selftest_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff"));
            RunLog runLog = new RunLog(runsRoot, "selftest_run", null);
            runLog.EnsureCreated();
            Console.WriteLine("[2/5] Temp run dir: " + runLog.RunDir);

            Console.WriteLine("[3/5] Capturing the virtual screen");
            string beforePath;
            int width;
            int height;
            string activeWindowTitle;
            using (ScreenCaptureResult capture = ScreenCapture.Capture())
            {
                // Screenshot paths come from the run log so the file names written into the JSONL
                // match the files on disk.
                beforePath = runLog.CreateScreenshotPath("before", 1);
                ScreenCapture.SavePng(capture.Bitmap, beforePath);
                width = capture.Width;
                height = capture.Height;
                activeWindowTitle = capture.ActiveWindowTitle;
                Console.WriteLine($"      captured {width}x{height}, scale={DisplayInfo.FormatScale(capture.Scale)}, " +
                                  $"dpi={capture.Dpi}, activeWindowTitle=\"{activeWindowTitle}\"");
                Console.WriteLine("      saved " + beforePath);
                // Checked inside the using block while the capture is still alive; the bitmap is
                // disposed once the block ends.
                if (width <= 0 || height <= 0)
                {
                    throw new InvalidOperationException("Captured bitmap has non-positive dimensions.");
                }
            }

            // An "after" shot that is pixel-identical to the "before" one
            // simulates a click that had no visual effect.
            string afterPath = runLog.CreateScreenshotPath("after", 1);
            // Copying the file rather than capturing again guarantees the two shots are
            // byte-identical.
            File.Copy(beforePath, afterPath, overwrite: true);

            // A fresh 8x8 bitmap is uniform, so comparing it with itself must give 0. Four of
            // eight columns turn white, which is 32 of 64 pixels, so comparing it with the blank
            // bitmap is expected to give 0.5.
            using (Bitmap blankBitmap = new Bitmap(8, 8, PixelFormat.Format32bppArgb))
            using (Bitmap differentBitmap = new Bitmap(8, 8, PixelFormat.Format32bppArgb))
            using (Graphics graphics = Graphics.FromImage(differentBitmap))
            {
                graphics.Clear(Color.Black);
                using (SolidBrush brush = new SolidBrush(Color.White))
                {
                    graphics.FillRectangle(brush, 0, 0, 4, 8);
                }

                // The rectangle covers the whole 8x8 bitmap, so every pixel is counted in the
                // fraction.
                double sameFraction = ScreenCapture.ChangedFraction(blankBitmap, blankBitmap,
                    new Rectangle(0, 0, 8, 8), 16);
                double halfFraction = ScreenCapture.ChangedFraction(blankBitmap, differentBitmap,
                    new Rectangle(0, 0, 8, 8), 16);
                Console.WriteLine($"      pixel diff check: identical={sameFraction:0.000}, " +
                                  $"half-changed={halfFraction:0.000}");
                // An exact zero is required for identical input; the half case allows 1e-3 to
                // absorb floating-point rounding.
                if (sameFraction != 0.0 || Math.Abs(halfFraction - 0.5) > 1e-3)
                {
                    throw new InvalidOperationException(
                        $"Pixel-diff self-check failed (expected 0 and 0.5, got {sameFraction} and {halfFraction}).");
                }
            }

            // Synthetic click at the center of the virtual screen. This
            // is a SYNTHETIC row - no real click is sent.
            int clickX = virtualScreen.X + virtualScreen.Width / 2;
            // Offsetting by X and Y keeps the point inside the virtual screen even when a monitor
            // sits left of or above the primary one, where the origin is negative.
            int clickY = virtualScreen.Y + virtualScreen.Height / 2;
            Console.WriteLine("[4/5] Writing a synthetic click row (NO input is sent)");
            // Only file names are logged, not full paths, which keeps the row relative to the run
            // directory.
            runLog.AppendClick(
                1,
                0,
                true,
                clickX,
                clickY,
                "left",
                Path.GetFileName(beforePath),
                Path.GetFileName(afterPath),
                "self-test synthetic click (no input sent)",
                "self-test: validated log writing without performing a click",
                activeWindowTitle,
                "click",
                null);
            Console.WriteLine("      interactions.jsonl: " + runLog.InteractionsPath);
            foreach (string line in File.ReadLines(runLog.InteractionsPath))
            {
                Console.WriteLine("      " + line);
            }

            Console.WriteLine("[5/5] Validating JSONL against the Cartographer contract");
            // Validation rereads the directory from disk, so it checks what was actually written
            // rather than what is held in memory.
            RunValidationResult validation = RunLogValidator.Validate(runLog.RunDir);
            Console.WriteLine($"      lines={validation.LineCount}, ingestableClicks={validation.IngestableCount}");
            if (!validation.Ok)
            {
                foreach (string error in validation.Errors)
                {
                    Console.Error.WriteLine("      ERROR: " + error);
                }
                Console.Error.WriteLine("SELF-TEST FAILED");
                return 1;
            }

            Console.WriteLine();
            Console.WriteLine("All checks passed. No real mouse or keyboard input was sent.");
            // The temp directory is never deleted, on success or on failure.
            Console.WriteLine("Run dir kept for inspection: " + runLog.RunDir);
            Console.WriteLine("SELF-TEST PASSED");
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("SELF-TEST FAILED: " + ex.GetType().Name + ": " + ex.Message);
            Console.Error.WriteLine(ex);
            return 1;
        }
    }

    /// <summary>
    /// Prefixes every line, including a blank last one, with six spaces to line up under the step
    /// headers.
    /// </summary>
    private static string Indent(string text)
    {
        return string.Join(Environment.NewLine, text.Split(Environment.NewLine).Select(line => "      " + line));
    }
}
