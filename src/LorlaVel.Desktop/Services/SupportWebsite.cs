/*
 * Opens the language-specific support page in the default browser through shell execution, then
 * disposes the returned process handle at once.
 */
using System.Diagnostics;

namespace LorlaVel.Desktop.Services;

internal static class SupportWebsite
{
    internal static void Open(string language)
    {
        var info = new ProcessStartInfo
        {
            FileName = $"https://product.example/{language}/support/",
            UseShellExecute = true
        };
        Process.Start(info)?.Dispose();
    }
}
