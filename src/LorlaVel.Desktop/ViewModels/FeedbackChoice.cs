using LorlaVel.Core.Settings;
using LorlaVel.Desktop.Localization;

namespace LorlaVel.Desktop.ViewModels;

/// <summary>A selectable feedback style.</summary>
/// <remarks>The design durations: micro 240 ms, slide 300 ms, stack 360 ms,
/// hanger 400 ms, none 0 ms.</remarks>
public sealed record FeedbackChoice(string Key, string Name, string Description)
{
    public string Duration => $"{GetDurationMilliseconds(Key)} ms";

    /// <summary>
    /// Any style other than the five below throws ArgumentOutOfRangeException, so Duration throws
    /// for an unknown Key.
    /// </summary>
    internal static int GetDurationMilliseconds(string style) => style switch
    {
        FeedbackStyles.Micro => 240,
        FeedbackStyles.Slide => 300,
        FeedbackStyles.Stack => 360,
        FeedbackStyles.Hanger => 400,
        FeedbackStyles.None => 0,
        _ => throw new ArgumentOutOfRangeException(nameof(style))
    };
}
