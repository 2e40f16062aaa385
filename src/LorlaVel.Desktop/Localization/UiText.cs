using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Resources;
using LorlaVel.Core.Settings;

namespace LorlaVel.Desktop.Localization;

public static class UiText
{
    private static readonly ResourceManager Resources =
        new("LorlaVel.Desktop.Localization.Strings", typeof(UiText).Assembly);
    private static readonly CultureInfo SystemCulture = CultureInfo.CurrentUICulture;

    public static void SetLanguage(string code)
    {
        var culture = CultureInfo.GetCultureInfo(code == "system" ? UiLanguages.FromCulture(SystemCulture) : code);
        CultureInfo.CurrentUICulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.CurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentCulture = culture;
    }

    public static string Get(string key) =>
        Resources.GetString(key, CultureInfo.CurrentUICulture)
        ?? throw new MissingManifestResourceException(key);
}

public sealed record LanguageChoice(string Code, string Name);

public static class UiLanguages
{
    public static string FromCulture(CultureInfo culture)
    {
        var name = culture.Name.ToLowerInvariant();
        if (name.StartsWith("zh", StringComparison.Ordinal))
            return name.Contains("hant") || name is "zh-tw" or "zh-hk" or "zh-mo"
                ? "zh-Hant"
                : "zh-Hans";
        return culture.TwoLetterISOLanguageName is "de" or "fr" or "ja" ? culture.TwoLetterISOLanguageName : "en";
    }

    public static IReadOnlyList<LanguageChoice> Choices { get; } =
        LanguageCodes.Supported.Select(code => new LanguageChoice(code, code switch
        {
            "system" => "System",
            "en" => "English",
            "de" => "Deutsch",
            "fr" => "Français",
            "ja" => "日本語",
            "zh-Hans" => "简体中文",
            "zh-Hant" => "繁體中文",
            _ => throw new InvalidOperationException("Missing language display name.")
        })).ToArray();
}
