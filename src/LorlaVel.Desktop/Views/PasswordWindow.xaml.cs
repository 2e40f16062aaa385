/*
 * Collects a password in a dialog, with an optional confirmation field, and either returns it
 * through AcceptedPassword or hands it to an async callback whose result decides whether the
 * dialog closes.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

namespace LorlaVel.Desktop.Views;

public partial class PasswordWindow : Window
{
    private readonly bool confirm;

    public PasswordWindow(bool confirm = false, string headingKey = "VaultTitle")
    {
        InitializeComponent();
        this.confirm = confirm;
        ConfirmationPanel.Visibility = confirm ? Visibility.Visible : Visibility.Collapsed;
        Heading.Text = Localization.UiText.Get(headingKey);
        Submit.Content = Localization.UiText.Get(confirm ? "Save" : "Unlock");
        Loaded += (_, _) => Password.Focus();
        // Clearing both boxes on close keeps the typed text from staying in the controls.
        Closed += (_, _) => { Password.Clear(); Confirmation.Clear(); };
    }

    internal Func<string, Task<bool>>? SubmitAsync { get; set; }
    internal string? AcceptedPassword { get; private set; }

    private async void OnSubmit(object sender, RoutedEventArgs e)
    {
        // In confirm mode, a password that is too short and one that does not match its
        // confirmation show the same error and stop before any callback runs.
        if (confirm && (Password.Password.Length < LorlaVel.Core.Security.VaultLimits.MinPasswordCharacters || Password.Password != Confirmation.Password))
        { Error.Text = Localization.UiText.Get("PasswordMismatch"); return; }
        if (SubmitAsync is null) { AcceptedPassword = Password.Password; DialogResult = true; return; }
        Submit.IsEnabled = false;
        // A false result leaves the dialog open, and the IsVisible check skips setting
        // DialogResult if the window closed while the callback was awaited.
        try { if (await SubmitAsync(Password.Password) && IsVisible) DialogResult = true; }
        catch (Exception exception) when (Services.OperationError.IsVaultFailure(exception)) { if (IsVisible) { Error.Text = Localization.UiText.Get("VaultFailure"); Password.SelectAll(); Password.Focus(); } }
        finally { Submit.IsEnabled = true; }
    }

    internal void ClearSecret()
    {
        AcceptedPassword = null;
        Password.Clear();
        Confirmation.Clear();
    }
}
