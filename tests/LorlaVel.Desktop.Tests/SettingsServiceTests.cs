/*
 * Tests SettingsService with stub delegates that record the hotkey and startup registrations as
 * strings. The hotkey stub always reports success, so any failure comes from the SettingsStore.
 * One test checks that an update applies registrations, saves and raises Changed. The other checks
 * that a failed save re-applies the previous registrations and leaves the current settings alone.
 */
using LorlaVel.Core.Settings;
using LorlaVel.Core.Tests;
using LorlaVel.Desktop.Services;

namespace LorlaVel.Desktop.Tests;

public sealed class SettingsServiceTests : IDisposable
{
    private readonly TempFolder folder = new();
    private readonly List<string> registrations = [];

    public void Dispose() => folder.Dispose();

    /// <summary>
    /// The store path is passed in so that a test can point it at a folder that does not exist.
    /// </summary>
    private SettingsService Service(string path) => new(new SettingsStore(path), new AppSettings(),
        settings => { registrations.Add("hotkey " + settings.HotkeyKey); return true; },
        enabled => registrations.Add("startup " + enabled));

    [Fact]
    public async Task AChangeIsSavedAndRaised()
    {
        var path = Path.Combine(folder.Path, "settings.json");
        var service = Service(path);
        (AppSettings Previous, AppSettings Current)? raised = null;
        service.Changed += (previous, current) => raised = (previous, current);

        // The update function returns a changed copy made with a with-expression.
        await service.UpdateAsync(settings => settings with { HotkeyKey = 0x4C, StartWithWindows = true });

        Assert.Equal(0x4Cu, new SettingsStore(path).Load().HotkeyKey);
        Assert.Equal(0x4Cu, service.Current.HotkeyKey);
        Assert.Equal((AppSettings.DefaultHotkeyKey, 0x4Cu), (raised!.Value.Previous.HotkeyKey, raised.Value.Current.HotkeyKey));
        // Registrations run in a fixed order, hotkey then startup. 0x4C is logged as 76.
        Assert.Equal(["hotkey 76", "startup True"], registrations);
    }

    [Fact]
    public async Task AFailedSaveRestoresTheRegistrationsAndKeepsTheSettings()
    {
        // The "missing" directory is never created, so saving throws DirectoryNotFoundException.
        var service = Service(Path.Combine(folder.Path, "missing", "settings.json"));
        var raised = false;
        service.Changed += (_, _) => raised = true;

        await Assert.ThrowsAsync<DirectoryNotFoundException>(() =>
            service.UpdateAsync(settings => settings with { HotkeyKey = 0x4C, StartWithWindows = true }));

        // After the failure the registrations run again with the old values: hotkey 32 and startup
        // off.
        Assert.Equal(["hotkey 76", "startup True", "hotkey 32", "startup False"], registrations);
        Assert.Equal(AppSettings.DefaultHotkeyKey, service.Current.HotkeyKey);
        // The current settings keep the default hotkey and Changed is never raised.
        Assert.False(raised);
    }
}
