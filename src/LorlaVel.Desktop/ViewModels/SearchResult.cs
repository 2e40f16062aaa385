/*
 * Turns one search hit, backed by either a history item or a private vault item, into the display
 * strings a results list binds to. Private results hide their content: the title comes from the
 * vault item, and the other text properties return localized placeholders. For history results,
 * title, group, age, kind and usage are derived from the item's text, kind, source, favorite flag,
 * copy time and use timestamps. Most properties are recomputed on each read, so Age and
 * Description follow the clock.
 */
using System.IO;
using CommunityToolkit.Mvvm.Input;
using LorlaVel.Core.Models;
using LorlaVel.Core.Security;

namespace LorlaVel.Desktop.ViewModels;

/// <summary>Each result either has a history item or a private vault item.</summary>
internal sealed record SearchResult(HistoryItem? History, VaultItem? Private = null)
{
    /// <summary>
    /// Joins the source or age with the usage or kind text in Description, and the source with the
    /// age in Summary.
    /// </summary>
    public const string MetadataSeparator = " • ";

    /// <summary>Which part of this result matched the current fuzzy query, or nothing when browsing.</summary>
    public string MatchSummary { get; init; } = "";

    public string FavoriteGlyph => History is { IsFavorite: true } ? "\uE735" : "\uE734";

    public string FavoriteLabel => Localization.UiText.Get(History is { IsFavorite: true } ? "RemoveFavorite" : "KeepFavorite");

    public bool IsCode
    {
        get
        {
            var text = History?.Text;
            if (text is null) return false;
            // Counts as code when the text holds a tab or four spaces in a row anywhere, or starts
            // with "git " or "npm "; "git status" is code, "gitignore" is not.
            if (text.Contains('\t') || text.Contains("    ", StringComparison.Ordinal)) return true;
            return text.StartsWith("git ", StringComparison.Ordinal) ||
                   text.StartsWith("npm ", StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// The prefix keeps history and vault ids apart, so history 7 gives "h:7" and vault 7 gives
    /// "v:7".
    /// </summary>
    public string Id => History is null ? "v:" + Private!.Id : "h:" + History.Id;

    public string Title
    {
        get
        {
            if (Private is not null) return Private.Title;
            if (History?.CustomName is { } custom) return custom;
            if (History?.Kind == CapturedItem.ImageKind) return Localization.UiText.Get("ImageKind");
            // Falls back to the first line with any non-whitespace, trimmed: "\n  foo bar \nbaz"
            // gives "foo bar"; empty or all-blank text gives the TextKind label.
            using var reader = new StringReader(History?.Text ?? "");
            string? line;
            while ((line = reader.ReadLine()) is not null)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                return line.Trim();
            }
            return Localization.UiText.Get("TextKind");
        }
    }

    public string GroupLabel => Private is not null
        ? Localization.UiText.Get("GroupPrivate")
        : Localization.UiText.Get(History!.IsFavorite ? "GroupFavorites" : "GroupRecent");

    public bool IsPrivate => Private is not null;

    public bool IsLink => Uri.TryCreate(History?.Text, UriKind.Absolute, out var link)
        && (link.Scheme == Uri.UriSchemeHttp || link.Scheme == Uri.UriSchemeHttps);

    public string Description
    {
        get
        {
            if (Private is not null) return Localization.UiText.Get("PrivateHidden");
            var source = History!.Source ?? Age;
            // Counts distinct UTC days, not uses: Uses holds Unix milliseconds and dividing by
            // 86,400,000 gives a day number, so two uses one morning plus one the day before give
            // 2.
            var days = History.Uses
                .Where(time => time >= DateTimeOffset.UtcNow.AddDays(-30).ToUnixTimeMilliseconds())
                .Select(time => time / (long)TimeSpan.FromDays(1).TotalMilliseconds)
                .Distinct()
                .Count();
            if (days > 0)
                return source + MetadataSeparator + string.Format(Localization.UiText.Get("RecentUses"), days);
            // When the item was used in the last 30 days, the usage count replaces the kind;
            // otherwise link wins over text only for non-image items.
            var kind = History.Kind == CapturedItem.ImageKind ? "ImageKind" : "TextKind";
            if (IsLink && History.Kind != CapturedItem.ImageKind) kind = "LinkKind";
            return source + MetadataSeparator + Localization.UiText.Get(kind);
        }
    }

    public string Age
    {
        get
        {
            if (History is null) return Localization.UiText.Get("Protected");
            // Each unit is truncated: 59.9 minutes shows 59 minutes, 90 minutes shows 1 hour, 47
            // hours shows 1 day.
            var age = DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeMilliseconds(History.CopiedAt);
            if (age.TotalMinutes < 1) return Localization.UiText.Get("JustNow");
            if (age.TotalHours < 1) return string.Format(Localization.UiText.Get("MinutesAgo"), (int)age.TotalMinutes);
            if (age.TotalDays < 1) return string.Format(Localization.UiText.Get("HoursAgo"), (int)age.TotalHours);
            return string.Format(Localization.UiText.Get("DaysAgo"), (int)age.TotalDays);
        }
    }

    public string Summary
    {
        get
        {
            if (IsPrivate) return Localization.UiText.Get("PrivateHidden");
            if (!string.IsNullOrWhiteSpace(History?.Source))
                return History.Source + MetadataSeparator + Age;
            return Age;
        }
    }

    public string SourceLabel => IsPrivate ? Localization.UiText.Get("Protected") : History?.Source ?? PreviewTitle;

    public string PreviewTitle => Localization.UiText.Get(
        IsPrivate ? "Protected" : History?.Kind == CapturedItem.ImageKind ? "ImageKind" : IsLink ? "LinkKind" : "TextKind");
    public string Mark => History?.Mark ?? "";

    /// <summary>
    /// Order decides the icon: private, then image, then link, then code, else plain text.
    /// </summary>
    public string Icon => IsPrivate ? "\uE72E" :
                          History?.Kind == CapturedItem.ImageKind ? "\uEB9F" :
                          IsLink ? "\uE71B" :
                          IsCode ? "\uE943" : "\uE8A5";
}
