using System.Windows;

namespace LorlaVel.Desktop.Views;

// Asks for an entry's name in a NameWindow centred over the search card.
internal static class Prompt
{
    internal static Task ShowAsync(string title, string body, string? name, Window owner, Func<string, Task> save)
    {
        var dialog = new NameWindow(name ?? "", body, save)
        {
            Title = title,
            Owner = owner,
            Width = 380,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false
        };
        WindowPlacement.CenterOverSearch(dialog);
        // Blocks until the dialog closes. Saving happens inside the dialog through save, so the
        // returned task is already complete.
        dialog.ShowDialog();
        return Task.CompletedTask;
    }
}
