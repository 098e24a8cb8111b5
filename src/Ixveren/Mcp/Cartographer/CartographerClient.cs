using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Ixveren.Mcp.Cartographer;

/// <summary>The verdict a Cartographer lookup returns.</summary>
/// <remarks>
/// <para>
/// The caller never branches on a bare False: it gets <see cref="Status"/> naming the verdict along with the
/// ranked <see cref="Matches"/> list, so an ambiguous label is surfaced with its candidates.
/// </para>
/// </remarks>
/// <param name="Query">The label that was searched for.</param>
/// <param name="Found">Whether the server reported the control as found.</param>
/// <param name="Status">
/// The server's verdict, e.g. <c>FOUND</c> or <c>NOT_FOUND</c>. When the server sends none it is derived from
/// <see cref="Found"/>.
/// </param>
/// <param name="Method">Which Cartographer step produced the verdict.</param>
/// <param name="ResolvedLabel">The label Cartographer actually matched (it may differ from <see cref="Query"/>).</param>
/// <param name="Score">The match confidence on the server's own scale.</param>
/// <param name="Bbox">Where the control is. Null when nothing was located.</param>
/// <param name="Matches">
/// Every usable candidate, best first. When the server sends no usable list but a control box, this holds that
/// single control; otherwise it may be empty.
/// </param>
public sealed record LocateResult(
    string Query,
    bool Found,
    string Status,
    string? Method,
    string? ResolvedLabel,
    double? Score,
    LocateBbox? Bbox,
    IReadOnlyList<LocateMatch> Matches);

/// <summary>Client for the Cartographer screen-locate service.</summary>
/// <remarks>
/// POST a screenshot PNG as multipart form-data to <c>{baseUrl}/locate</c> and parse the JSON verdict.
/// </remarks>
public sealed class CartographerClient
{
    /// <summary>Default base URL of a locally running Cartographer server.</summary>
    public const string DefaultBaseUrl = "http://127.0.0.1:8000";

    /// <summary>The base URL this client targets, e.g. <c>http://127.0.0.1:8000</c>.</summary>
    public Uri BaseUri { get; }

    /// <summary>The HTTP client - reused across calls so connections are pooled; never disposed.</summary>
    private readonly HttpClient _http;

    /// <summary>Create a client aimed at a Cartographer server.</summary>
    /// <param name="baseUrl">
    /// The server's base URL. When null the <c>CARTOGRAPHER_URL</c> environment variable is used, then
    /// <see cref="DefaultBaseUrl"/>.
    /// </param>
    /// <exception cref="InvalidOperationException">The resolved value is not an absolute http(s) URL.</exception>
    public CartographerClient(string? baseUrl = null)
    {
        var candidate = (baseUrl
                         ?? Environment.GetEnvironmentVariable("CARTOGRAPHER_URL")
                         ?? string.Empty).Trim().Trim('"');

        // Null, empty and whitespace-only input all fall back to the default, so an environment
        // variable that is set but blank behaves as if it were unset.
        if (string.IsNullOrWhiteSpace(candidate))
        {
            candidate = DefaultBaseUrl;
        }

        // A non-URL would surface later as a confusing HttpRequestException naming the joined locate URL, so it is
        // rejected here, where the bad setting is the thing being reported.
        if (!Uri.TryCreate(candidate, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            throw new InvalidOperationException(
                $"CARTOGRAPHER_URL must be an absolute http(s) URL, got \"{candidate}\".");
        }

        BaseUri = uri;
        // One client per instance with a 60-second timeout; the timeout message in LocateAsync
        // reads this value, so both stay in step.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
    }

    /// <summary>The final URL the locate request is POSTed to.</summary>
    public string LocateUrl => BaseUri.ToString().TrimEnd('/') + "/locate";

    /// <summary>POST a screenshot plus a label and return the located verdict.</summary>
    /// <param name="pngBytes">The screenshot, encoded as PNG.</param>
    /// <param name="query">The semantic UI label to find, e.g. "Test layout\nAll passing" or "Open".</param>
    /// <param name="activeWindowTitle">Optional title of the window the caller is acting in, forwarded verbatim.</param>
    /// <param name="cancellationToken">Cancels the request.</param>
    /// <exception cref="InvalidOperationException">
    /// The screenshot is empty, the server could not be reached, the request timed out, or a non-2xx status was
    /// returned.
    /// </exception>
    public async Task<LocateResult> LocateAsync(
        byte[] pngBytes,
        string query,
        string? activeWindowTitle,
        CancellationToken cancellationToken = default)
    {
        // An empty screenshot is rejected before anything is sent.
        if (pngBytes.Length == 0)
        {
            throw new InvalidOperationException("The screenshot is empty; nothing to send to Cartographer.");
        }

        // `using` disposes the form - and with it the PNG part's stream content - as soon as the request completes.
        using var form = new MultipartFormDataContent();
        var pngPart = new ByteArrayContent(pngBytes);
        pngPart.Headers.ContentType = new MediaTypeHeaderValue("image/png");
        form.Add(pngPart, "screenshot", "screenshot.png");
        form.Add(new StringContent(query, Encoding.UTF8), "label");

        // Window context is sent only when given.
        if (!string.IsNullOrWhiteSpace(activeWindowTitle))
        {
            form.Add(new StringContent(activeWindowTitle, Encoding.UTF8), "active_window_title");
        }

        string body;
        try
        {
            // A non-2xx status does not throw from PostAsync itself; the status is checked below,
            // after the body has been read for the error message.
            using var response = await _http.PostAsync(LocateUrl, form, cancellationToken);
            // The body is read before the status check so a failed request can quote what the
            // server said.
            body = await response.Content.ReadAsStringAsync(cancellationToken);

            // This exception is an InvalidOperationException, so it passes through both catch
            // clauses below unchanged.
            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException(
                    $"Cartographer POST {LocateUrl} returned HTTP {(int)response.StatusCode} {response.ReasonPhrase}. " +
                    $"Body: {Truncate(body, 600)}");
            }
        }
        catch (HttpRequestException e)
        {
            throw new InvalidOperationException(
                $"Cannot reach Cartographer at {LocateUrl}: {e.Message}. " +
                "Start Cartographer or set CARTOGRAPHER_URL to its base URL.", e);
        }
        catch (TaskCanceledException e) when (!cancellationToken.IsCancellationRequested)
        {
            throw new InvalidOperationException(
                $"Cartographer at {LocateUrl} did not answer within {_http.Timeout.TotalSeconds:0} seconds.", e);
        }

        // Parsing happens outside the try, so a JSON failure is reported as invalid JSON rather
        // than as an unreachable server.
        return ParseLocateResponse(body, query);
    }

    /// <summary>
    /// Parse the raw locate JSON body into a <see cref="LocateResult"/>.
    /// </summary>
    /// <remarks>
    /// When the server sends no usable <c>top_matches</c> list, a single synthetic candidate is built from the
    /// control's own <c>bbox</c> rather than leaving <see cref="LocateResult.Matches"/> empty.
    /// </remarks>
    internal static LocateResult ParseLocateResponse(string body, string query)
    {
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(body);
        }
        catch (JsonException e)
        {
            throw new InvalidOperationException(
                $"Cartographer returned invalid JSON: {e.Message}. Body: {Truncate(body, 600)}", e);
        }

        // The document is disposed only after parsing succeeds; all values read from it are copied
        // into strings, doubles and records before it is released.
        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                throw new InvalidOperationException(
                    $"Cartographer returned a non-object JSON payload. Body: {Truncate(body, 600)}");
            }

            // Only a literal JSON true counts as found; a missing field, the string "true" or the
            // number 1 all give false.
            var found = root.TryGetProperty("found", out var foundElement) && foundElement.ValueKind == JsonValueKind.True;
            // A server-supplied status is kept as sent even when it disagrees with found; FOUND or
            // NOT_FOUND is derived only when status is absent or not a string.
            var status = GetString(root, "status") ?? (found ? "FOUND" : "NOT_FOUND");
            var method = GetString(root, "method");
            var resolvedLabel = GetString(root, "resolved_label");
            var controlScore = GetNumber(root, "score");
            var controlBbox = GetBbox(root, "bbox");

            // top_matches arrives best-first; an entry missing its own bbox is unusable and is skipped rather than
            // fabricated.
            var matches = new List<LocateMatch>();
            if (root.TryGetProperty("top_matches", out var topMatches) && topMatches.ValueKind == JsonValueKind.Array)
            {
                // Rank counts every array entry, skipped ones included, so it keeps the server's
                // position: if entry 2 has no bbox, the kept entries are ranked 1 and 3.
                var rank = 0;
                foreach (var candidate in topMatches.EnumerateArray())
                {
                    rank++;
                    if (candidate.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }

                    var candidateBbox = GetBbox(candidate, "bbox");
                    if (candidateBbox is null)
                    {
                        continue;
                    }

                    matches.Add(new LocateMatch(
                        Rank: rank,
                        Label: GetString(candidate, "label") ?? resolvedLabel ?? "(unnamed)",
                        Bbox: candidateBbox,
                        Confidence: GetNumber(candidate, "score")));
                }
            }

            // A server that returned no usable candidate list but a control box is surfaced as a single inferred
            // candidate rather than an empty result.
            if (matches.Count == 0 && controlBbox is not null)
            {
                // The synthetic candidate carries the control-level score, which may be null.
                matches.Add(new LocateMatch(1, resolvedLabel ?? "(unnamed)", controlBbox, controlScore));
            }

            return new LocateResult(
                Query: query,
                Found: found,
                Status: status,
                Method: method,
                ResolvedLabel: resolvedLabel,
                Score: controlScore,
                Bbox: controlBbox,
                Matches: matches);
        }
    }

    /// <summary>Read a string property, or null when absent or not a string.</summary>
    private static string? GetString(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>Read a numeric property as a double, or null when absent or not a number.</summary>
    private static double? GetNumber(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.Number
        && value.TryGetDouble(out var result)
            ? result
            : null;

    /// <summary>
    /// Read a <c>{x, y, w, h}</c> bbox object, rounding each coordinate to the nearest pixel.
    /// </summary>
    /// <remarks>
    /// Midpoints are rounded to even (<see cref="MidpointRounding.ToEven"/>).
    /// </remarks>
    private static LocateBbox? GetBbox(JsonElement element, string name)
    {
        // A missing bbox, a JSON null, or a non-object value all yield null, which callers treat
        // as "not located".
        if (!element.TryGetProperty(name, out var bbox) || bbox.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var x = GetNumber(bbox, "x");
        var y = GetNumber(bbox, "y");
        var w = GetNumber(bbox, "w");
        var h = GetNumber(bbox, "h");

        // All four are required; a partial box is rejected outright rather than defaulted to zero, which would make
        // a click land on the wrong control.
        if (x is null || y is null || w is null || h is null)
        {
            return null;
        }

        // Math.Round with ToEven sends 2.5 to 2 and 3.5 to 4, while 2.6 becomes 3; the cast to int
        // assumes the rounded values fit in the int range.
        return new LocateBbox(
            X: (int)Math.Round(x.Value, MidpointRounding.ToEven),
            Y: (int)Math.Round(y.Value, MidpointRounding.ToEven),
            W: (int)Math.Round(w.Value, MidpointRounding.ToEven),
            H: (int)Math.Round(h.Value, MidpointRounding.ToEven));
    }

    /// <summary>Cap a string for safe inclusion in an exception message.</summary>
    private static string Truncate(string value, int maxLength) =>
        value.Length <= maxLength ? value : value[..maxLength] + "...";
}
