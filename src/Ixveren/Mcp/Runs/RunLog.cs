/*
 * Records one run of desktop actions on disk as the directory runs/<name> under a root, with a
 * screenshots subfolder, per-action UIA JSON files and an append-only interactions.jsonl holding
 * one JSON object per line. An instance comes from the constructor or from CreateFromEnvironment;
 * NextStep, CreateScreenshotPath and CreateUiaPath hand out numbers and paths, and the caller
 * writes the files. AppendClick only accepts screenshot names whose files already exist in
 * ScreenshotsDir, so the images must be saved before the row is appended. The counters use
 * Interlocked and appends share a lock, so concurrent calls on one instance get distinct numbers
 * and never interleave lines.
 */
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;

namespace Ixveren.Mcp.Runs;

/// <summary>
/// Writes the native ML interaction schema consumed by Cartographer:
/// a run directory, a screenshots directory, and one JSON row per action.
/// </summary>
public sealed class RunLog
{
    /// <summary>
    /// Fallback root for CreateFromEnvironment when CU_AGENT_ROOT is unset or blank.
    /// </summary>
    public const string DefaultAgentRoot = "C:\\cu_agent";
    /// <summary>
    /// Action types that count as click rows. Lookup ignores case, so "Click" and "DRAG" match too.
    /// The validator reaches this set through IsIngestableAction to choose its strict checks.
    /// </summary>
    private static readonly HashSet<string> IngestableActions = new(StringComparer.OrdinalIgnoreCase)
    {
        "click",
        "double_click",
        "drag",
    };

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// The lock belongs to this instance, so it orders appends made through this object only, not
    /// those from other RunLog instances or processes on the same file.
    /// </summary>
    private readonly object _writeLock = new();
    /// <summary>
    /// Holds the last step handed out by NextStep. It starts at 0, so the first step is 1.
    /// </summary>
    private int _step;
    /// <summary>
    /// A single counter serves every screenshot kind and is never reset, so the numeric suffix
    /// keeps rising across kinds.
    /// </summary>
    private int _screenshotCounter;

    /// <summary>
    /// The local agent recorder root. Parent Agent collectors resolve runs through CU_AGENT_ROOT.
    /// Keep `runs/<name>` directly under this root so Cartographer's watcher and collector agree.
    /// </summary>
    public string Root { get; }

    public string RunName { get; }
    public string RunDir { get; }
    public string ScreenshotsDir { get; }
    public string InteractionsPath { get; }
    public string SessionId { get; }

    /// <summary>
    /// Only blank roots are rejected here. The run name goes through SanitizeName, which throws if
    /// nothing usable remains. A blank session id becomes "mcp_" plus 32 hex digits, and a given
    /// one is trimmed. Nothing is created on disk until EnsureCreated runs.
    /// </summary>
    public RunLog(string root, string runName, string? sessionId = null)
    {
        if (string.IsNullOrWhiteSpace(root))
        {
            throw new ArgumentException("The run root must not be empty.", nameof(root));
        }

        Root = root;
        RunName = SanitizeName(runName);
        RunDir = Path.Combine(root, "runs", RunName);
        ScreenshotsDir = Path.Combine(RunDir, "screenshots");
        InteractionsPath = Path.Combine(RunDir, "interactions.jsonl");
        SessionId = string.IsNullOrWhiteSpace(sessionId)
            ? "mcp_" + Guid.NewGuid().ToString("N")
            : sessionId.Trim();
    }

    public static RunLog CreateFromEnvironment()
    {
        // Whitespace and then surrounding double quotes are stripped, so a quoted value copied
        // from a shell or config file still yields a plain path.
        var agentRoot = Environment.GetEnvironmentVariable("CU_AGENT_ROOT")?.Trim().Trim('"') ?? string.Empty;
        if (string.IsNullOrWhiteSpace(agentRoot))
        {
            agentRoot = DefaultAgentRoot;
        }

        var runName = Environment.GetEnvironmentVariable("CU_RUN_NAME");
        if (string.IsNullOrWhiteSpace(runName))
        {
            // Local time plus the process id keeps two servers started in the same second apart.
            // The name still passes through SanitizeName in the constructor.
            runName = $"mcp_{DateTime.Now:yyyyMMdd_HHmmss}_{Environment.ProcessId}";
        }

        var sessionId = Environment.GetEnvironmentVariable("CU_SESSION_ID");
        return new RunLog(agentRoot, runName, sessionId);
    }

    public void EnsureCreated()
    {
        // Creating ScreenshotsDir also creates RunDir and the root. Repeat calls are harmless
        // because CreateDirectory leaves existing directories alone.
        Directory.CreateDirectory(ScreenshotsDir);
    }

    /// <summary>
    /// The atomic increment gives concurrent callers distinct consecutive values, starting at 1.
    /// </summary>
    public int NextStep() => Interlocked.Increment(ref _step);

    public string CreateUiaPath(int step, int actionIndex)
    {
        EnsureCreated();
        // For example, step 3 and actionIndex 1 give uia_0003_1.json in RunDir, not in
        // screenshots. Only the path is returned; the caller writes the file.
        return Path.Combine(RunDir, $"uia_{step:D4}_{actionIndex}.json");
    }

    /// <summary>
    /// Allocates a screenshot filename the native Cartographer discovery regex accepts
    /// (*_YYYYMMDD_HHMMSS_NNN.png), optionally prefixed step_NNNN_.
    /// </summary>
    public string CreateScreenshotPath(string kind, int? step = null)
    {
        EnsureCreated();
        var safeKind = SanitizeName(kind);
        var localCounter = Interlocked.Increment(ref _screenshotCounter);
        var stepPart = step is null ? string.Empty : $"step_{step.Value:D4}_";

        // When the name exists, each retry takes a fresh counter value, for up to 100 tries. Step
        // 7 with counter 12 gives step_0007_<kind>_<yyyyMMdd_HHmmss_fff>_012.png. D3 pads to at
        // least three digits, so 1000 prints as 1000. The method only checks for an existing file
        // and creates nothing.
        for (var attempt = 0; attempt < 100; attempt++)
        {
            var fileName = $"{stepPart}{safeKind}_{DateTime.Now:yyyyMMdd_HHmmss_fff}_{localCounter:D3}.png";
            var fullPath = Path.Combine(ScreenshotsDir, fileName);
            if (!File.Exists(fullPath))
            {
                return fullPath;
            }

            localCounter = Interlocked.Increment(ref _screenshotCounter);
        }

        throw new IOException("Could not allocate a unique screenshot filename.");
    }

    public void AppendClick(
        int step,
        int actionIndex,
        bool ok,
        int x,
        int y,
        string button,
        string screenshotBefore,
        string screenshotAfter,
        string reasoning,
        string outputText,
        string activeWindowTitle,
        string type = "click",
        string? uiaFile = null)
    {
        // Fail loudly on a broken link rather than producing a half-usable run.
        if (screenshotBefore is null || screenshotAfter is null)
        {
            // The method throws before any validation or write, so no partial row reaches the
            // file.
            throw new ArgumentException("Click rows must reference both screenshots.");
        }

        // Each name must be a bare file name that already exists in ScreenshotsDir. Otherwise the
        // method throws and no row is written.
        ValidateScreenshotName(screenshotBefore);
        ValidateScreenshotName(screenshotAfter);

        // These keys match RequiredClickFields in RunLogValidator, so renaming one means changing
        // both.
        var row = new Dictionary<string, object?>
        {
            ["type"] = type,
            ["ok"] = ok,
            ["x"] = x,
            ["y"] = y,
            ["screenshotBefore"] = screenshotBefore,
            ["screenshotAfter"] = screenshotAfter,
            ["step"] = step,
            ["actionIndex"] = actionIndex,
            ["sessionId"] = SessionId,
            ["button"] = button,
            ["reasoning"] = reasoning,
            ["outputText"] = outputText,
            ["activeWindowTitle"] = activeWindowTitle,
            ["timestamp"] = NowIso8601(),
        };

        // Only the file name of uiaFile is kept, stored under both "uia_file" and "uiaFile". A
        // blank value leaves both keys out.
        if (!string.IsNullOrWhiteSpace(uiaFile))
        {
            var uiaFileName = Path.GetFileName(uiaFile);
            row["uia_file"] = uiaFileName;
            row["uiaFile"] = uiaFileName;
        }

        AppendRow(row);
    }

    public void AppendInteraction(
        int step,
        int actionIndex,
        string type,
        bool ok,
        string reasoning,
        string outputText,
        string activeWindowTitle,
        IReadOnlyDictionary<string, object?>? details = null)
    {
        var row = new Dictionary<string, object?>
        {
            ["type"] = type,
            ["ok"] = ok,
            ["step"] = step,
            ["actionIndex"] = actionIndex,
            ["sessionId"] = SessionId,
            ["reasoning"] = reasoning,
            ["outputText"] = outputText,
            ["activeWindowTitle"] = activeWindowTitle,
            ["timestamp"] = NowIso8601(),
        };

        // Details are copied after the base fields, so a detail key such as "type" or "timestamp"
        // replaces the value set above.
        if (details is not null)
        {
            foreach (var pair in details)
            {
                row[pair.Key] = pair.Value;
            }
        }

        AppendRow(row);
    }

    private void AppendRow(Dictionary<string, object?> row)
    {
        EnsureCreated();
        // Serialization happens outside the lock so the lock covers only the file write.
        var line = JsonSerializer.Serialize(row, JsonOptions);

        // Exclusive append: one object with a trailing LF, flushed before returning.
        lock (_writeLock)
        {
            // The file is reopened for each row in Append mode and created on the first row.
            // FileShare.ReadWrite lets other processes open the file while this write is in
            // progress.
            using var stream = new FileStream(
                InteractionsPath,
                FileMode.Append,
                FileAccess.Write,
                FileShare.ReadWrite);
            // Writing without a BOM makes the file's first row start directly with '{'.
            using var writer = new StreamWriter(stream, new UTF8Encoding(false));
            writer.Write(line);
            writer.Write('\n');
            writer.Flush();
            // flushToDisk false passes the bytes to the operating system but does not force them
            // onto the physical disk.
            stream.Flush(flushToDisk: false);
        }
    }

    private void ValidateScreenshotName(string name)
    {
        // The Cartographer contract requires bare file names relative to ScreenshotsDir.
        if (string.IsNullOrWhiteSpace(name) || !string.Equals(Path.GetFileName(name), name, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                $"screenshotBefore/After must be bare file names, got \"{name}\".");
        }

        var full = Path.Combine(ScreenshotsDir, name);
        if (!File.Exists(full))
        {
            throw new InvalidOperationException(
                $"The screenshot file \"{name}\" does not exist in {ScreenshotsDir}. " +
                "Refusing to write a click row that Cartographer cannot ingest.");
        }
    }

    private static string NowIso8601() =>
        DateTimeOffset.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The name is trimmed and only its last path segment kept. Characters the platform forbids in
    /// file names become '_', and then spaces and trailing dots are stripped. For example,
    /// "logs/run1." becomes "run1", while ".." trims to an empty string and throws.
    /// </summary>
    private static string SanitizeName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("Name must not be empty.", nameof(value));
        }

        var trimmed = Path.GetFileName(value.Trim());
        var builder = new StringBuilder(trimmed.Length);
        foreach (var ch in trimmed)
        {
            builder.Append(Array.IndexOf(Path.GetInvalidFileNameChars(), ch) >= 0 ? '_' : ch);
        }

        var result = builder.ToString().Trim().TrimEnd('.');
        if (result.Length == 0 || result == "." || result == "..")
        {
            throw new ArgumentException($"\"{value}\" is not a usable file/directory name.", nameof(value));
        }

        return result;
    }

    /// <summary>
    /// A null type returns false.
    /// </summary>
    internal static bool IsIngestableAction(string? type) =>
        IngestableActions.Contains(type);
}
