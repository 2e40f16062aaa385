/*
 * Dialog that edits a name and hands it to the supplied save callback, closing with a true result
 * on success and showing a localized error otherwise.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

namespace LorlaVel.Desktop.Views;

/// <summary>
/// Saves a pinned entry's customized identifier.
/// </summary>
public partial class NameWindow : Window
{
    private readonly Func<string, Task> save;

    internal NameWindow(string name, string context, Func<string, Task> save)
    {
        InitializeComponent();
        this.save = save;
        NameInput.Text = name ?? "";
        Context.Text = context;
        Loaded += (_, _) =>
        {
            NameInput.Focus();
            NameInput.SelectAll();
        };
        Closed += (_, _) =>
        {
            NameInput.Clear();
            Context.Text = "";
        };
    }

    private async void OnSave(object sender, RoutedEventArgs e)
    {
        try
        {
            // Used only as a check: the normalized result is discarded and the raw text is what
            // gets saved.
            LorlaVel.Core.Policies.EntryName.Normalize(NameInput.Text);
        }
        catch (ArgumentException)
        {
            Error.Text = Localization.UiText.Get(nameof(Localization.Strings.NameInvalid));
            return;
        }

        // Disabling both controls stops a second save from starting while the first is awaited.
        SaveButton.IsEnabled = false;
        NameInput.IsEnabled = false;
        try
        {
            await save(NameInput.Text);
            // DialogResult is set only if the window is still shown, since it may have closed
            // during the save.
            if (IsVisible)
                DialogResult = true;
        }
        catch (Exception exception) when (Services.OperationError.IsVaultFailure(exception))
        {
            Error.Text = Localization.UiText.Get(nameof(Localization.Strings.SaveFailed));
        }
        finally
        {
            SaveButton.IsEnabled = true;
            NameInput.IsEnabled = true;
        }
    }
}
