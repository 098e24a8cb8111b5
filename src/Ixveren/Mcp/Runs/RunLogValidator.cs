/*
 * Checks a run directory in RunLog's layout. Each non-blank line of interactions.jsonl is parsed
 * on its own; click, double_click and drag rows get strict field, type and screenshot checks, and
 * other rows get lighter ones. Problems are gathered as messages rather than thrown. A row counts
 * as ingestable only if it added no message, and the result is Ok only with no messages and at
 * least one ingestable row, so a single bad row of any type fails the run.
 */
using System.Globalization;
using System.Text.Json;

namespace Ixveren.Mcp.Runs;

public sealed record RunValidationResult(int LineCount, int IngestableCount, IReadOnlyList<string> Errors)
{
    /// <summary>
    /// Both conditions are needed: a file with no errors but no click rows is not Ok.
    /// </summary>
    public bool Ok => Errors.Count == 0 && IngestableCount > 0;
}

public static class RunLogValidator
{
    /// <summary>
    /// This list checks only that each key is present; value types are checked separately below.
    /// </summary>
    private static readonly string[] RequiredClickFields =
    [
        "type",
        "ok",
        "x",
        "y",
        "screenshotBefore",
        "screenshotAfter",
        "step",
        "actionIndex",
        "sessionId",
        "button",
        "reasoning",
        "outputText",
        "activeWindowTitle",
        "timestamp",
    ];

    public static RunValidationResult Validate(string runDir)
    {
        var errors = new List<string>();
        var interactionsPath = Path.Combine(runDir, "interactions.jsonl");
        var screenshotsDir = Path.Combine(runDir, "screenshots");

        if (!File.Exists(interactionsPath))
        {
            // A missing file returns at once with zero counts, so Ok is false.
            return new RunValidationResult(0, 0, [$"Missing {interactionsPath}"]);
        }

        var lineCount = 0;
        var ingestableCount = 0;
        foreach (var rawLine in File.ReadLines(interactionsPath))
        {
            var line = rawLine.Trim();
            if (line.Length == 0)
            {
                continue;
            }

            // Only non-blank lines are counted, so "line N" in a message means the Nth non-blank
            // row and can differ from the physical line after blank lines.
            lineCount++;
            // Comparing against this snapshot tells whether this row added any error, which
            // decides whether it counts as ingestable.
            var errorCountAtStart = errors.Count;
            JsonDocument document;
            try
            {
                document = JsonDocument.Parse(line);
            }
            catch (JsonException ex)
            {
                errors.Add($"line {lineCount}: invalid JSON ({ex.Message})");
                continue;
            }

            // The using block disposes the document on every continue path as well.
            using (document)
            {
                var root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                {
                    errors.Add($"line {lineCount}: expected a JSON object");
                    continue;
                }

                var actionType = GetString(root, "type");
                if (string.IsNullOrWhiteSpace(actionType))
                {
                    errors.Add($"line {lineCount}: missing non-empty \"type\"");
                    continue;
                }

                // Other types need only a non-empty sessionId, string reasoning and outputText
                // (empty allowed) and a parseable timestamp. Their errors still fail the run, but
                // they never raise the ingestable count.
                if (!RunLog.IsIngestableAction(actionType))
                {
                    RequireString(root, "sessionId", lineCount, errors);
                    RequireString(root, "reasoning", lineCount, errors, allowEmpty: true);
                    RequireString(root, "outputText", lineCount, errors, allowEmpty: true);
                    RequireTimestamp(root, lineCount, errors);
                    continue;
                }

                // A missing "x" produces this message and also the "must be a number" message
                // below.
                foreach (var field in RequiredClickFields)
                {
                    if (!root.TryGetProperty(field, out _))
                    {
                        errors.Add($"line {lineCount}: click row is missing \"{field}\"");
                    }
                }

                if (!root.TryGetProperty("ok", out var okElement)
                    || okElement.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
                {
                    errors.Add($"line {lineCount}: \"ok\" must be a boolean");
                }
                else if (!okElement.GetBoolean())
                {
                    // A false "ok" is recorded as an error, so the whole run fails and the row is
                    // not counted.
                    errors.Add($"line {lineCount}: \"ok\" is false; Cartographer will skip this row");
                }

                RequireNumber(root, "x", lineCount, errors);
                RequireNumber(root, "y", lineCount, errors);
                RequireNumber(root, "step", lineCount, errors);
                RequireNumber(root, "actionIndex", lineCount, errors);
                RequireString(root, "sessionId", lineCount, errors);
                RequireString(root, "button", lineCount, errors);
                RequireTimestamp(root, lineCount, errors);

                // Fail on missing refs rather than quietly producing a partial run.
                var screenshotBefore = GetString(root, "screenshotBefore");
                var screenshotAfter = GetString(root, "screenshotAfter");
                // GetString returns null for a missing or non-string value, which is reported as
                // empty.
                ValidateScreenshotName(screenshotBefore, "screenshotBefore", screenshotsDir, lineCount, errors);
                ValidateScreenshotName(screenshotAfter, "screenshotAfter", screenshotsDir, lineCount, errors);

                if (errors.Count == errorCountAtStart)
                {
                    ingestableCount++;
                }
            }
        }

        // A file holding only blank lines has lineCount 0 and gets both this message and the next.
        if (lineCount == 0)
        {
            errors.Add("interactions.jsonl contains no rows");
        }

        if (ingestableCount == 0)
        {
            errors.Add("no ingestable click rows were found");
        }

        return new RunValidationResult(lineCount, ingestableCount, errors);
    }

    private static void ValidateScreenshotName(
        string? name,
        string field,
        string screenshotsDir,
        int lineNumber,
        List<string> errors)
    {
        // Applies the same three checks as RunLog's version but records a message instead of
        // throwing, and stops at the first failure.
        if (string.IsNullOrWhiteSpace(name))
        {
            errors.Add($"line {lineNumber}: {field} is empty");
            return;
        }

        if (!string.Equals(Path.GetFileName(name), name, StringComparison.Ordinal))
        {
            errors.Add($"line {lineNumber}: {field} must be a bare file name, got \"{name}\"");
            return;
        }

        if (!File.Exists(Path.Combine(screenshotsDir, name)))
        {
            errors.Add($"line {lineNumber}: {field} \"{name}\" does not exist in {screenshotsDir}");
        }
    }

    /// <summary>
    /// Returns null when the property is absent or not a JSON string; a number such as 5 also gives
    /// null.
    /// </summary>
    private static string? GetString(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// allowEmpty only relaxes the whitespace check. The value must still be a JSON string, so null
    /// or a number fails either way.
    /// </summary>
    private static void RequireString(
        JsonElement root,
        string name,
        int lineNumber,
        List<string> errors,
        bool allowEmpty = false)
    {
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
        {
            errors.Add($"line {lineNumber}: \"{name}\" must be a string");
            return;
        }

        if (!allowEmpty && string.IsNullOrWhiteSpace(value.GetString()))
        {
            errors.Add($"line {lineNumber}: \"{name}\" must not be empty");
        }
    }

    /// <summary>
    /// Both integers and decimals pass, while a quoted "5" fails because its kind is String.
    /// </summary>
    private static void RequireNumber(JsonElement root, string name, int lineNumber, List<string> errors)
    {
        if (!root.TryGetProperty(name, out var value)
            || value.ValueKind != JsonValueKind.Number
            || !value.TryGetDouble(out _))
        {
            errors.Add($"line {lineNumber}: \"{name}\" must be a number");
        }
    }

    private static void RequireTimestamp(JsonElement root, int lineNumber, List<string> errors)
    {
        // Only the string form is parsed, and it must parse as a date. RunLog's round-trip "o" UTC
        // format passes.
        if (!root.TryGetProperty("timestamp", out var value)
            || value.ValueKind != JsonValueKind.String
            || !DateTimeOffset.TryParse(
                value.GetString(),
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out _))
        {
            errors.Add($"line {lineNumber}: \"timestamp\" must be an ISO 8601 string");
        }
    }
}
