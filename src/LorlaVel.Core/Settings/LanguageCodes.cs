/*
 * Allowed values for AppSettings.Language, with "system" as the default entry beside the specific
 * codes. IsSupported uses an exact ordinal match, so "zh-hans" fails where "zh-Hans" passes, and
 * null fails.
 */
namespace LorlaVel.Core.Settings;

public static class LanguageCodes
{
    public const string System = "system";
    public const string English = "en";
    public const string German = "de";
    public const string French = "fr";
    public const string Japanese = "ja";
    public const string SimplifiedChinese = "zh-Hans";
    public const string TraditionalChinese = "zh-Hant";

    public static IReadOnlyList<string> Supported { get; } = Array.AsReadOnly(new[]
    {
        System,
        English,
        German,
        French,
        Japanese,
        SimplifiedChinese,
        TraditionalChinese
    });

    public static bool IsSupported(string language)
    {
        return language is not null && Supported.Contains(language, StringComparer.Ordinal);
    }
}
