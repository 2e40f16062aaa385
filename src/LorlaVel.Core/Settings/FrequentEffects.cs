/*
 * Allowed values for AppSettings.FrequentEffect, checked by exact ordinal match in IsSupported, so
 * null or differently cased text such as "Fold" is rejected.
 */
namespace LorlaVel.Core.Settings;

public static class FrequentEffects
{
    public const string Fold = "fold";
    public const string Accordion = "accordion";
    public const string Lift = "lift";
    public const string None = "none";

    public static IReadOnlyList<string> Supported { get; } = Array.AsReadOnly(new[]
    {
        Fold,
        Accordion,
        Lift,
        None
    });

    public static bool IsSupported(string effect)
    {
        return effect is not null && Supported.Contains(effect, StringComparer.Ordinal);
    }
}
