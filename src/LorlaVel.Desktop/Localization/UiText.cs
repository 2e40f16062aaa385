/*
 * Loads localized UI strings from the embedded Strings resources and switches the process-wide
 * cultures to a chosen language code. SetLanguage resolves the System code through
 * UiLanguages.FromCulture, using the UI culture captured when UiText was first initialized. Get
 * then reads from whatever CurrentUICulture is at that moment. UiLanguages also supplies the fixed
 * list of selectable languages with their native display names.
 */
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
    /// <summary>
    /// Captured once at type initialization, before SetLanguage overwrites CurrentUICulture, so
    /// choosing System later still maps the original OS language.
    /// </summary>
    private static readonly CultureInfo SystemCulture = CultureInfo.CurrentUICulture;

    public static void SetLanguage(string code)
    {
        var culture = CultureInfo.GetCultureInfo(code == LanguageCodes.System ? UiLanguages.FromCulture(SystemCulture) : code);
        CultureInfo.CurrentUICulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.CurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentCulture = culture;
    }

    /// <summary>
    /// Throws instead of returning null when the key is absent from the current culture and its
    /// resource fallback chain.
    /// </summary>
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
        // Chinese is split by script or region: zh-Hant-TW or zh-HK gives Traditional, while zh-CN
        // or plain zh gives Simplified.
        if (name.StartsWith("zh", StringComparison.Ordinal))
            return name.Contains("hant") || name is "zh-tw" or "zh-hk" or "zh-mo"
                ? LanguageCodes.TraditionalChinese
                : LanguageCodes.SimplifiedChinese;
        // Any language not matching the German, French or Japanese codes falls back to English, so
        // es-ES gives English.
        return culture.TwoLetterISOLanguageName is LanguageCodes.German or LanguageCodes.French or LanguageCodes.Japanese ? culture.TwoLetterISOLanguageName : LanguageCodes.English;
    }

    /// <summary>
    /// Built once from LanguageCodes.Supported. A supported code with no display name here makes
    /// type initialization throw.
    /// </summary>
    public static IReadOnlyList<LanguageChoice> Choices { get; } =
        LanguageCodes.Supported.Select(code => new LanguageChoice(code, code switch
        {
            LanguageCodes.System => "System",
            LanguageCodes.English => "English",
            LanguageCodes.German => "Deutsch",
            LanguageCodes.French => "Français",
            LanguageCodes.Japanese => "日本語",
            LanguageCodes.SimplifiedChinese => "简体中文",
            LanguageCodes.TraditionalChinese => "繁體中文",
            _ => throw new InvalidOperationException("Missing language display name.")
        })).ToArray();
}
