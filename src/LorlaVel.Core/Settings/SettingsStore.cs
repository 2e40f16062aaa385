/*
 * Reads and writes AppSettings as JSON at one path, validating in both directions. Save writes a
 * temporary sibling file, forces it to disk and then moves it over the target, so the file is
 * replaced as a whole.
 */
using System.Text.Json;

namespace LorlaVel.Core.Settings;

public sealed class SettingsStore
{
    private readonly string _settingsPath;

    public SettingsStore(string settingsPath)
    {
        _settingsPath = settingsPath;
    }

    public AppSettings Load()
    {
        if (!File.Exists(_settingsPath))
        {
            // A missing file is not an error; the defaults are returned and nothing is written.
            return new AppSettings();
        }

        var json = File.ReadAllText(_settingsPath);
        // Deserialize returns null for the JSON literal null, which becomes the same exception as
        // a failed validation.
        var settings = JsonSerializer.Deserialize<AppSettings>(json)
            ?? throw new InvalidDataException("Invalid settings.");
        Validate(settings);
        return settings;
    }

    public void Save(AppSettings settings)
    {
        // Validation runs first, so an invalid object never reaches disk and the existing file
        // stays as it was.
        Validate(settings);
        var temporaryPath = _settingsPath + ".tmp";

        using (var file = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write))
        {
            JsonSerializer.Serialize(file, settings, new JsonSerializerOptions { WriteIndented = true });
            file.Flush(flushToDisk: true);
        }

        File.Move(temporaryPath, _settingsPath, overwrite: true);
    }

    private static void Validate(AppSettings settings)
    {
        var valid = LanguageCodes.IsSupported(settings.Language)
            && FeedbackStyles.IsSupported(settings.FeedbackStyle)
            && FrequentEffects.IsSupported(settings.FrequentEffect)
            && settings.RetentionDays is >= AppSettings.MinRetentionDays and <= AppSettings.MaxRetentionDays
            && settings.Capacity is >= AppSettings.MinCapacity and <= AppSettings.MaxCapacity
            && settings.HotkeyModifiers is >= AppSettings.MinHotkeyModifiers and <= AppSettings.MaxHotkeyModifiers
            && settings.HotkeyKey is >= AppSettings.MinHotkeyKey and <= AppSettings.MaxHotkeyKey
            && settings.ExcludedApplications is not null
            && settings.ExcludedApplications.All(application => !string.IsNullOrWhiteSpace(application));
        if (!valid)
        {
            throw new InvalidDataException("Invalid settings.");
        }
    }
}
