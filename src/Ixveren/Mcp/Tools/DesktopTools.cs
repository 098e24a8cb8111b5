using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Text;
using Ixveren.Mcp.Cartographer;
using Ixveren.Mcp.Desktop;
using Ixveren.Mcp.Runs;
using Ixveren.Mcp.Uia;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace Ixveren.Mcp.Tools;

/// <summary>
/// The MCP tools an agent works the desktop with. Every action is written to the shared run log;
/// a failure reaches the agent as the tool's error text.
/// </summary>
[McpServerToolType]
public sealed class DesktopTools
{
    /// <summary>How long a click is given to take effect before the "after" capture.</summary>
    private const int SettleMilliseconds = 400;

    /// <summary>The side of the square around the click point that is compared for change.</summary>
    private const int ChangeSquare = 100;

    private readonly RunLog _runLog;
    private readonly CartographerClient _cartographer;

    public DesktopTools(RunLog runLog, CartographerClient cartographer)
    {
        _runLog = runLog;
        _cartographer = cartographer;
    }

    [McpServerTool(Name = "active_window"), Description(
        "Describes the foreground window. With 'activate', first raises the visible window whose title " +
        "contains that text (an exact title wins) and reports whether it really came to the front.")]
    public string ActiveWindow(
        [Description("Part of a window title to bring to the front; leave out to only read the foreground window.")]
        string? activate = null)
    {
        return Run(() =>
        {
            if (string.IsNullOrWhiteSpace(activate))
            {
                return WindowInfo.GetForegroundOrThrow().Describe();
            }

            ActivationOutcome outcome = WindowInfo.ActivateByTitle(activate);
            string text = $"activated={outcome.Activated}{Environment.NewLine}" +
                          $"matches={outcome.MatchCount}{Environment.NewLine}" +
                          outcome.Window.Describe();
            _runLog.AppendInteraction(
                _runLog.NextStep(),
                0,
                "activate_window",
                outcome.Activated,
                string.Empty,
                text,
                outcome.Window.Title,
                new Dictionary<string, object?>
                {
                    ["activate"] = activate,
                    ["activated"] = outcome.Activated,
                    ["matchCount"] = outcome.MatchCount,
                });
            return text;
        });
    }

    [McpServerTool(Name = "locate"), Description(
        "Captures the screen and asks Cartographer where the control with this label is. Answers the " +
        "verdict, the control's box and centre in desktop coordinates (ready to click), and the ranked candidates.")]
    public Task<string> Locate(
        [Description("The control's visible label or a short description of it, e.g. \"Save\".")]
        string label,
        CancellationToken cancellationToken = default)
    {
        return RunAsync(async () =>
        {
            byte[] png;
            string activeWindowTitle;
            int originX;
            int originY;
            using (ScreenCaptureResult capture = ScreenCapture.Capture())
            using (var stream = new MemoryStream())
            {
                capture.Bitmap.Save(stream, ImageFormat.Png);
                png = stream.ToArray();
                activeWindowTitle = capture.ActiveWindowTitle;
                originX = capture.OriginX;
                originY = capture.OriginY;
            }

            LocateResult result = await _cartographer.LocateAsync(png, label, activeWindowTitle, cancellationToken);

            var text = new StringBuilder();
            text.AppendLine(CultureInfo.InvariantCulture,
                $"status={result.Status} found={result.Found} method={result.Method ?? "(none)"} " +
                $"resolvedLabel={result.ResolvedLabel ?? "(none)"} score={Format(result.Score)}");
            if (result.Bbox is { } box)
            {
                text.AppendLine(CultureInfo.InvariantCulture,
                    $"box={FormatBox(box, originX, originY)} " +
                    $"center=({originX + box.X + box.W / 2}, {originY + box.Y + box.H / 2})");
            }

            foreach (LocateMatch match in result.Matches)
            {
                text.AppendLine(CultureInfo.InvariantCulture,
                    $"candidate {match.Rank}: label=\"{match.Label}\" box={FormatBox(match.Bbox, originX, originY)} " +
                    $"confidence={Format(match.Confidence)}");
            }

            return text.ToString().TrimEnd();
        });
    }

    [McpServerTool(Name = "click"), Description(
        "Clicks at a desktop point with real mouse input and records it: before and after screenshots, a " +
        "UI Automation snapshot at the point, and a row in the run. Answers how much the area around the point changed.")]
    public string Click(
        [Description("Desktop x coordinate in physical pixels, e.g. a centre that locate answered.")] int x,
        [Description("Desktop y coordinate in physical pixels.")] int y,
        [Description("\"left\", \"right\" or \"middle\".")] string button = "left",
        [Description("True for a double click.")] bool double_click = false,
        [Description("Why this click, in a sentence; recorded with the action.")] string reasoning = "")
    {
        return Run(() =>
        {
            (uint Down, uint Up) flags = Input.ButtonFlags(button);
            int step = _runLog.NextStep();
            using ScreenCaptureResult before = ScreenCapture.Capture();
            string beforePath = _runLog.CreateScreenshotPath("before", step);
            ScreenCapture.SavePng(before.Bitmap, beforePath);

            string uiaPath = _runLog.CreateUiaPath(step, 0);
            UiaCapture.Save(UiaCapture.Capture(x, y), uiaPath);

            bool sent = Input.Click(x, y, flags, double_click);
            Thread.Sleep(SettleMilliseconds);

            using ScreenCaptureResult after = ScreenCapture.Capture();
            string afterPath = _runLog.CreateScreenshotPath("after", step);
            ScreenCapture.SavePng(after.Bitmap, afterPath);

            var square = new Rectangle(
                x - before.OriginX - ChangeSquare / 2, y - before.OriginY - ChangeSquare / 2, ChangeSquare, ChangeSquare);
            double changed = ScreenCapture.ChangedFraction(before.Bitmap, after.Bitmap, square);
            string type = double_click ? "double_click" : "click";
            string text = string.Join(Environment.NewLine, new[]
            {
                $"step {step}: {type} {button} at ({x}, {y}), input sent={sent}",
                FormattableString.Invariant($"changed fraction {changed:0.000} in the {ChangeSquare}x{ChangeSquare} square around the point"),
                $"before={beforePath}",
                $"after={afterPath}",
                $"uia={uiaPath}",
            });
            _runLog.AppendClick(
                step,
                0,
                sent,
                x,
                y,
                button,
                Path.GetFileName(beforePath),
                Path.GetFileName(afterPath),
                reasoning,
                text,
                before.ActiveWindowTitle,
                type,
                uiaPath);
            return text;
        });
    }

    [McpServerTool(Name = "type_text"), Description(
        "Types text into the foreground window with real keyboard input (Unicode key events) and records it in the run.")]
    public string TypeText(
        [Description("The text to type.")] string text,
        [Description("Why this text, in a sentence; recorded with the action.")] string reasoning = "")
    {
        return Run(() =>
        {
            if (string.IsNullOrEmpty(text))
            {
                throw new ArgumentException("The text to type is empty; nothing was sent.", nameof(text));
            }

            string title = WindowInfo.GetForegroundOrNull()?.Title ?? string.Empty;
            int step = _runLog.NextStep();
            bool sent = Input.TypeText(text);
            string answer = $"step {step}: typed {text.Length} characters into \"{title}\", input sent={sent}";
            _runLog.AppendInteraction(
                step,
                0,
                "type_text",
                sent,
                reasoning,
                answer,
                title,
                new Dictionary<string, object?> { ["text"] = text });
            return answer;
        });
    }

    private static string FormatBox(LocateBbox box, int originX, int originY) =>
        $"x={originX + box.X}, y={originY + box.Y}, w={box.W}, h={box.H}";

    private static string Format(double? value) =>
        value?.ToString("0.###", CultureInfo.InvariantCulture) ?? "(none)";

    /// <summary>Turns a failure into an MCP error whose text is the failure's own message.</summary>
    private static T Run<T>(Func<T> action)
    {
        try
        {
            return action();
        }
        catch (Exception e) when (e is not McpException)
        {
            throw new McpException(e.Message, e);
        }
    }

    private static async Task<T> RunAsync<T>(Func<Task<T>> action)
    {
        try
        {
            return await action();
        }
        catch (Exception e) when (e is not McpException and not OperationCanceledException)
        {
            throw new McpException(e.Message, e);
        }
    }
}
