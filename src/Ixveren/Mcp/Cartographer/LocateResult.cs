namespace Ixveren.Mcp.Cartographer;

/// <summary>
/// Pixel rectangle for a detected UI element. Kept deliberately as plain
/// integers rather than reusing <c>System.Drawing.Rectangle</c>, so the value
/// serializes straight to JSON.
/// </summary>
/// <param name="X">Pixels from the left edge.</param>
/// <param name="Y">Pixels from the top edge.</param>
/// <param name="W">Pixels wide.</param>
/// <param name="H">Pixels tall.</param>
public sealed record LocateBbox(int X, int Y, int W, int H);

/// <summary>
/// One detected interactive element, in the order the locator returned it.
/// </summary>
/// <param name="Rank">1-based position in the locator's result list.</param>
/// <param name="Label">The locator's own name for what it found (e.g. "icon", "icon_button"), not something invented here.</param>
/// <param name="Bbox">Where it is.</param>
/// <param name="Confidence">
/// Null rather than a made-up value when the locator reports no confidence.
/// </param>
public sealed record LocateMatch(
    int Rank,
    string Label,
    LocateBbox Bbox,
    double? Confidence);
