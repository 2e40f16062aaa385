namespace LorlaVel.Core.Models;

/// <summary>A snapshot of a captured clipboard item.</summary>
/// <param name="Source">Friendly where-from label.</param>
/// <param name="SourceExecutable">Executable that owned the clipboard.</param>
public sealed record CapturedItem(string Kind, string? Text = null, byte[]? Png = null, string? Source = null, string? SourceExecutable = null)
{
    /// <summary>
    /// Stored verbatim in history_items.kind, whose CHECK allows only these two, and hashed into
    /// content_hash.
    /// </summary>
    public const string TextKind = "text";
    public const string ImageKind = "image";

    // A multi-megabyte text clip is almost certainly not a snippet.
    public const int MaxTextBytes = 2 * 1024 * 1024;

    // The cap only prevents one pathological bitmap from consuming the catalogue.
    public const int MaxImageBytes = 10 * 1024 * 1024;
}
