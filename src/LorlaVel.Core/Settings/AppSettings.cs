/*
 * Immutable settings whose property initializers supply the defaults for a fresh store and for any
 * property missing from the JSON. The Min and Max constants are inclusive ranges enforced by
 * SettingsStore. Each default lies inside its range, for example RetentionDays 30 within 1 to
 * 3650.
 */
namespace LorlaVel.Core.Settings;

public sealed record AppSettings
{
    public const int MinRetentionDays = 1;
    public const int MaxRetentionDays = 3650;
    public const int MinCapacity = 100;
    public const int MaxCapacity = 100_000;
    public const uint MinHotkeyModifiers = 0x0001;
    public const uint MaxHotkeyModifiers = 0x0007;
    public const uint MinHotkeyKey = 0x20;
    public const uint MaxHotkeyKey = 0xFE;
    public const uint DefaultHotkeyModifiers = 0x0003;
    public const uint DefaultHotkeyKey = 0x20;

    public string Language { get; init; } = LanguageCodes.System;
    public bool PrivacyAccepted { get; init; }
    public bool FeedbackEnabled { get; init; } = true;
    public bool HistoryEnabled { get; init; } = true;
    public bool StartupAsked { get; init; }
    public string FeedbackStyle { get; init; } = FeedbackStyles.Micro;
    public bool ReduceMotion { get; init; }
    public string FrequentEffect { get; init; } = FrequentEffects.Fold;
    public bool ClearPrivateClipboard { get; init; }
    public bool StartWithWindows { get; init; }
    public uint HotkeyModifiers { get; init; } = DefaultHotkeyModifiers;
    public uint HotkeyKey { get; init; } = DefaultHotkeyKey;
    public int RetentionDays { get; init; } = 30;
    public int Capacity { get; init; } = 3000;
    /// <summary>
    /// An empty array passes validation, but null or any blank entry makes the whole settings
    /// object invalid.
    /// </summary>
    public string[] ExcludedApplications { get; init; } = [];
}
