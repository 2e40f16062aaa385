/*
 * Round-trips AppSettings through a JSON file in a fresh temporary folder. xUnit builds a new
 * instance for each test, so no state leaks between them. The tests cover the defaults for a
 * missing file, a full save-and-load cycle, and validation that rejects bad values both when
 * saving and when loading.
 */
using LorlaVel.Core.Settings;

namespace LorlaVel.Core.Tests;

public sealed class SettingsStoreTests : IDisposable
{
    private readonly TempFolder folder = new();
    /// <summary>
    /// Only the path is computed here, and the file exists only once Save succeeds.
    /// </summary>
    private string File => Path.Combine(folder.Path, "settings.json");

    public void Dispose() => folder.Dispose();

    [Fact]
    public void AMissingFileGivesTheDefaults()
    {
        var loaded = new SettingsStore(File).Load();

        // A missing file yields defaults rather than an exception: the system language, the
        // default hotkey and privacy not accepted.
        Assert.Equal((LanguageCodes.System, AppSettings.DefaultHotkeyKey, false), (loaded.Language, loaded.HotkeyKey, loaded.PrivacyAccepted));
        Assert.Empty(loaded.ExcludedApplications);
    }

    [Fact]
    public void SavedSettingsLoadBack()
    {
        var saved = new AppSettings { Language = LanguageCodes.German, FeedbackStyle = FeedbackStyles.Hanger, HotkeyKey = 0x4C, ExcludedApplications = ["keepass.exe"] };
        new SettingsStore(File).Save(saved);

        var loaded = new SettingsStore(File).Load();

        Assert.Equal((saved.Language, saved.FeedbackStyle, saved.HotkeyKey), (loaded.Language, loaded.FeedbackStyle, loaded.HotkeyKey));
        Assert.Equal(saved.ExcludedApplications, loaded.ExcludedApplications);
    }

    [Fact]
    public void InvalidSettingsAreRefusedOnSaveAndLoad()
    {
        var store = new SettingsStore(File);
        // Each invalid field is rejected before anything is written, which the File.Exists check
        // below confirms.
        Assert.Throws<InvalidDataException>(() => store.Save(new AppSettings { Language = "xx" }));
        Assert.Throws<InvalidDataException>(() => store.Save(new AppSettings { HotkeyModifiers = 0 }));
        Assert.Throws<InvalidDataException>(() => store.Save(new AppSettings { ExcludedApplications = [" "] }));
        Assert.False(System.IO.File.Exists(File));

        // The raw JSON holds an unrecognised FrequentEffect value, and Load throws instead of
        // silently falling back to defaults.
        System.IO.File.WriteAllText(File, """{"FrequentEffect":"spin"}""");
        Assert.Throws<InvalidDataException>(() => store.Load());
    }
}
