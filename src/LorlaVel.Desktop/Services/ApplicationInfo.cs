/*
 * Builds a sorted list of desktop applications from two sources: running processes that have a
 * main window, other than this process, and the App Paths registry entries under both the current
 * user and the local machine. Read gathers executable paths into a case-insensitive set, and
 * Describe turns each path into a display name, file name and frozen icon. It drops paths that
 * fail, collapses entries that share a file name, and sorts by name.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media;
using System.Windows.Interop;
using Microsoft.Win32;

namespace LorlaVel.Desktop.Services;

internal sealed record ApplicationInfo(string Name, string Executable, System.Windows.Media.Imaging.BitmapSource? Icon);

internal static class ApplicationReader
{
    internal static IReadOnlyList<ApplicationInfo> Read()
    {
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var process in Process.GetProcesses())
        {
            // A process that has exited, or whose main module cannot be read, throws one of the
            // caught exceptions and is skipped.
            using (process) try
            {
                if (process.Id != Environment.ProcessId && process.MainWindowHandle != nint.Zero && process.MainModule?.FileName is { } path) paths.Add(path);
            }
            catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
            }
        }
        foreach (var root in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            using var key = root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths");
            if (key == null) continue;
            foreach (var name in key.GetSubKeyNames())
            {
                using var child = key.OpenSubKey(name);
                // The subkey's default value holds the executable path, which may be quoted or
                // contain environment variables.
                if (child?.GetValue(null) is string path) paths.Add(Environment.ExpandEnvironmentVariables(path.Trim('"')));
            }
        }
        // Deduplication keys on the file name alone, so two different folders holding "app.exe"
        // keep only the first one found.
        return paths.Select(Describe).Where(item => item != null).Cast<ApplicationInfo>()
            .DistinctBy(item => item.Executable, StringComparer.OrdinalIgnoreCase).OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
    }

    internal static ApplicationInfo? Describe(string path)
    {
        // Paths that are missing or not ".exe" return null, and Read filters those out.
        if (!File.Exists(path) || !path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return null;
        try
        {
            var name = FileVersionInfo.GetVersionInfo(path).FileDescription;
            System.Windows.Media.Imaging.BitmapSource? icon = null;
            using var extracted = System.Drawing.Icon.ExtractAssociatedIcon(path);
            if (extracted != null)
            {
                using var stream = new MemoryStream();
                extracted.Save(stream);
                stream.Position = 0;
                // OnLoad decodes the pixels immediately, so the stream can be disposed. Freeze
                // lets the bitmap be used from other threads.
                icon = System.Windows.Media.Imaging.BitmapFrame.Create(stream, System.Windows.Media.Imaging.BitmapCreateOptions.None, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                icon.Freeze();
            }
            // An empty FileDescription falls back to the file name without its extension.
            return new ApplicationInfo(string.IsNullOrWhiteSpace(name) ? Path.GetFileNameWithoutExtension(path) : name, Path.GetFileName(path), icon);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception) { return null; }
    }
}
