using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using LorlaVel.Core.Security;
using LorlaVel.Desktop.Localization;
using LorlaVel.Desktop.Services;

namespace LorlaVel.Desktop.Views;

// Entry values are shown in a plain text field because the person is deliberately editing them; they carry
// the ordinary sensitivity of a vault entry, nothing more. Everything here is cleared when the window closes.
public partial class EntryEditorWindow : Window
{
    private VaultItem original;
    private bool saved;

    internal bool ForceClose { get; set; }
    internal Func<VaultItem, Task>? SaveAsync { get; set; }
    // When no SaveAsync is supplied, DialogResult True means the original item should be replaced by this value.
    internal VaultItem? Result { get; private set; }

    public EntryEditorWindow(VaultItem original)
    {
        InitializeComponent();
        this.original = original;
        EntryTitle.Text = original.Title;
        EntryValue.Text = original.Value;
        EntryNote.Text = original.Note;
        Closed += (_, _) =>
        {
            // Dropping the original and clearing the fields keeps entry values from staying in the
            // window after it closes.
            this.original = new VaultItem("", "", "", "", []);
            // Result survives only when the caller applies it itself after an unforced close.
            if (ForceClose || SaveAsync is not null) Result = null;
            EntryTitle.Clear();
            EntryValue.Clear();
            EntryNote.Clear();
        };
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Asks only about unsaved edits; choosing Cancel keeps the window open.
        if (!ForceClose && !saved && (EntryTitle.Text != original.Title || EntryValue.Text != original.Value || EntryNote.Text != original.Note)
            && MessageBox.Show(this, UiText.Get("DiscardChanges"), "LorlaVel", MessageBoxButton.OKCancel) != MessageBoxResult.OK)
            e.Cancel = true;
        base.OnClosing(e);
    }

    private async void OnSave(object sender, RoutedEventArgs e)
    {
        // The title needs a non-blank character, and the value needs at least one character, even
        // whitespace.
        if (string.IsNullOrWhiteSpace(EntryTitle.Text) || EntryValue.Text.Length == 0)
        { Error.Text = UiText.Get("EntryRequired"); return; }
        Result = original with { Title = EntryTitle.Text, Value = EntryValue.Text, Note = EntryNote.Text };
        SaveButton.IsEnabled = false;
        try
        {
            if (SaveAsync is not null) await SaveAsync(Result);
            // Set before closing so OnClosing does not ask to discard changes that were saved.
            saved = true;
            // The window may have closed while saving.
            if (IsVisible) DialogResult = true;
        }
        catch (Exception ex) when (OperationError.IsVaultFailure(ex)) { Error.Text = UiText.Get("SaveFailed"); }
        finally { SaveButton.IsEnabled = true; }
    }
}
