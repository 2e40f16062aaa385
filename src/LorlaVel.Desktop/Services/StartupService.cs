/*
 * Adds or removes the per-user Windows Run registry value that launches the current executable
 * with --background at sign-in.
 */
using Microsoft.Win32;

namespace LorlaVel.Desktop.Services;

internal static class StartupService
{
    private const string Name = "LorlaVel";

    internal static void SetEnabled(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")!;
        // Disabling when no value exists does nothing, because throwOnMissingValue is false.
        if (enabled)
        {
            var path = Environment.ProcessPath ?? throw new InvalidOperationException("Missing executable.");
            key.SetValue(Name, $"\"{path}\" --background");
        }
        else
            key.DeleteValue(Name, throwOnMissingValue: false);
    }
}
