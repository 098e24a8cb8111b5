using Ixveren.Mcp.Runs;
using Xunit;

namespace Ixveren.Mcp.Tests;

public class RunLogTests
{
    private static RunLog NewRun() =>
        new(Path.Combine(Path.GetTempPath(), "ixveren_tests_" + Guid.NewGuid().ToString("N")), "run");

    private static (string Before, string After) Screenshots(RunLog run)
    {
        string before = run.CreateScreenshotPath("before", 1);
        string after = run.CreateScreenshotPath("after", 1);
        File.WriteAllBytes(before, [1]);
        File.WriteAllBytes(after, [2]);
        return (Path.GetFileName(before), Path.GetFileName(after));
    }

    [Fact]
    public void ClickRowValidates()
    {
        RunLog run = NewRun();
        var (before, after) = Screenshots(run);
        run.AppendClick(1, 0, true, 5, 6, "left", before, after, "why", "done", "Title");
        run.AppendInteraction(2, 0, "type_text", true, "", "typed", "Title");

        RunValidationResult result = RunLogValidator.Validate(run.RunDir);

        Assert.True(result.Ok, string.Join("; ", result.Errors));
        Assert.Equal(2, result.LineCount);
        Assert.Equal(1, result.IngestableCount);
    }

    [Fact]
    public void ClickRowNeedsBareExistingScreenshots()
    {
        RunLog run = NewRun();
        var (before, _) = Screenshots(run);

        Assert.Throws<InvalidOperationException>(() =>
            run.AppendClick(1, 0, true, 5, 6, "left", before, "missing.png", "", "", ""));
        Assert.Throws<InvalidOperationException>(() =>
            run.AppendClick(1, 0, true, 5, 6, "left", Path.Combine("screenshots", before), before, "", "", ""));
        Assert.False(File.Exists(run.InteractionsPath));
    }

    [Fact]
    public void ValidatorReportsBrokenRows()
    {
        RunLog run = NewRun();
        var (before, after) = Screenshots(run);
        run.AppendClick(1, 0, false, 5, 6, "left", before, after, "", "", "");
        run.AppendClick(2, 0, true, 5, 6, "left", before, after, "", "", "");
        File.Delete(Path.Combine(run.ScreenshotsDir, after));
        File.AppendAllText(run.InteractionsPath, "{\"type\":\"click\",\"screenshotBefore\":\"../x.png\"}\n");

        RunValidationResult result = RunLogValidator.Validate(run.RunDir);

        Assert.False(result.Ok);
        Assert.Equal(0, result.IngestableCount);
        Assert.Contains(result.Errors, e => e.StartsWith("line 1: \"ok\" is false"));
        Assert.Contains(result.Errors, e => e.StartsWith("line 2: screenshotAfter") && e.Contains("does not exist"));
        Assert.Contains(result.Errors, e => e.StartsWith("line 3: screenshotBefore must be a bare file name"));
    }

    [Fact]
    public void EmptyLogIsNotOk()
    {
        RunLog run = NewRun();
        run.EnsureCreated();
        File.WriteAllText(run.InteractionsPath, "\n");

        RunValidationResult result = RunLogValidator.Validate(run.RunDir);

        Assert.False(result.Ok);
        Assert.Contains("interactions.jsonl contains no rows", result.Errors);
    }
}
