/*
 * Holds one stored clip with its use history and metadata, deriving sortable activity and display
 * text.
 */
namespace LorlaVel.Core.Models;

/// <param name="SourceExecutable">Executable that produced the clip.</param>
public sealed record HistoryItem(
    long Id,
    string Kind,
    string? Text,
    string? ImagePath,
    bool IsFavorite,
    long CopiedAt,
    IReadOnlyList<long> Uses,
    string? Source = null,
    long? LastUsedAt = null,
    IReadOnlyList<HistoryUse>? Evidence = null,
    bool SuggestionIgnored = false,
    string? SourceExecutable = null,
    string? CustomName = null,
    string? OcrText = null,
    string? ContentVersion = null)
{
    /// <summary>
    /// Later of copy and last use; CopiedAt 100, LastUsedAt 80 gives 100.
    /// </summary>
    public long LastActivity => Math.Max(CopiedAt, LastUsedAt ?? CopiedAt);

    /// <summary>
    /// CR and LF each become a space, so CRLF leaves two spaces.
    /// </summary>
    public string Title => Kind == CapturedItem.ImageKind ? "▧ PNG" : (Text ?? "").Replace("\r", " ").Replace("\n", " ");
    public string Mark => IsFavorite ? "★" : "";
}
