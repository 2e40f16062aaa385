/*
 * Allowed values for AppSettings.FeedbackStyle. IsSupported matches them case-sensitively, so
 * "Micro" is rejected and null is treated as unsupported. The list is wrapped read-only so callers
 * cannot change it.
 */
namespace LorlaVel.Core.Settings;

public static class FeedbackStyles
{
    public const string Micro = "micro";
    public const string Slide = "slide";
    public const string Stack = "stack";
    public const string Hanger = "hanger";
    public const string None = "none";

    public static IReadOnlyList<string> Supported { get; } = Array.AsReadOnly(new[]
    {
        Micro,
        Slide,
        Stack,
        Hanger,
        None
    });

    public static bool IsSupported(string style)
    {
        return style is not null && Supported.Contains(style, StringComparer.Ordinal);
    }
}
