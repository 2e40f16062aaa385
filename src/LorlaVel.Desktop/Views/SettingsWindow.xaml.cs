using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LorlaVel.Desktop.ViewModels;

namespace LorlaVel.Desktop.Views;

// Settings save as they change; the window closes only once every pending save has succeeded.
public partial class SettingsWindow : Window
{
    internal event Action<SettingsAction>? ActionRequested;
    internal bool AllowClose { get; set; }
    internal bool IsRecordingHotkey { get; private set; }

    public SettingsWindow()
    {
        InitializeComponent();
        Activated += (_, _) => Model.RefreshMotionNotice();
        // Leaving the window ends hotkey recording and pushes exclusions typed so far.
        Deactivated += (_, _) =>
        {
            StopRecordingHotkey();
            PushExclusions();
        };
        HotkeyField.LostKeyboardFocus += (_, _) => StopRecordingHotkey();
        // The subscription follows the DataContext, so a replaced model never plays effects in
        // this window.
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is SettingsViewModel old) old.FrequentEffectSaved -= PlayEffect;
            if (e.NewValue is SettingsViewModel model) model.FrequentEffectSaved += PlayEffect;
        };
        // Unsubscribes so the model stops calling a closed window's preview.
        Closed += (_, _) => Model.FrequentEffectSaved -= PlayEffect;
    }

    private SettingsViewModel Model => (SettingsViewModel)DataContext;

    private void PlayEffect(string effect) => EffectPreview.Play(effect, Model.ReduceMotion);

    /// <summary>
    /// Cancel must be set before the first await, because closing reads e.Cancel as soon as this
    /// method returns at that await.
    /// </summary>
    protected override async void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // AllowClose is set after a successful wait, so the Close() below passes straight through
        // here.
        if (AllowClose) return;
        StopRecordingHotkey();
        PushExclusions();
        // Closing goes through at once when nothing is left to save; Close() runs only after a real wait.
        if (Model.PendingSave.IsCompleted && !Model.HasSaveError) return;
        e.Cancel = true;
        await Model.WaitForPendingSavesAsync();
        // After a failed save the window stays open.
        if (Model.HasSaveError) return;
        AllowClose = true;
        Close();
    }

    // The exclusions box updates on LostFocus, which closing or deactivating doesn't raise.
    private void PushExclusions() => ExclusionsBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();

    /// <summary>
    /// The sender's Tag must hold a SettingsAction member name exactly, or Enum.Parse throws.
    /// </summary>
    private void OnAction(object sender, RoutedEventArgs e) =>
        ActionRequested?.Invoke(Enum.Parse<SettingsAction>((string)((FrameworkElement)sender).Tag));

    private void OnAddApplications(object sender, RoutedEventArgs e)
    {
        // Captured once so the picker's callback keeps using this model even if DataContext
        // changes.
        var model = Model;
        new ApplicationPickerWindow
        {
            Owner = this,
            SaveSelectionAsync = async applications =>
            {
                model.AddExclusions(applications);
                await model.WaitForPendingSavesAsync();
                // Throwing tells the picker the save failed, with the model's status as the
                // message.
                if (model.HasSaveError) throw new IOException(model.Status);
            }
        }.ShowDialog();
    }

    private void OnRecordHotkey(object sender, RoutedEventArgs e)
    {
        IsRecordingHotkey = true;
        HotkeyText.Visibility = Visibility.Collapsed;
        HotkeyPrompt.Visibility = Visibility.Visible;
    }

    private void StopRecordingHotkey()
    {
        IsRecordingHotkey = false;
        HotkeyText.Visibility = Visibility.Visible;
        HotkeyPrompt.Visibility = Visibility.Collapsed;
    }

    // Records the next key chord that has a modifier, in the form SettingsViewModel parses.
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (!IsRecordingHotkey) return;
        // Handled so keys pressed while recording reach no other control.
        e.Handled = true;
        // Alt chords arrive as Key.System with the real key in SystemKey; Alt+L gives Key.System
        // here.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key == Key.Escape)
        {
            StopRecordingHotkey();
            return;
        }
        // No modifier, or only a modifier key so far, keeps waiting for the chord's main key.
        if (Keyboard.Modifiers == ModifierKeys.None || key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
                or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin)
            return;
        try
        {
            Model.Hotkey = new KeyGestureConverter().ConvertToString(new KeyGesture(key, Keyboard.Modifiers))!;
            StopRecordingHotkey();
        }
        catch (NotSupportedException)
        {
            // A chord that is not a valid gesture, such as Shift with a letter, keeps the field recording.
        }
    }
}
