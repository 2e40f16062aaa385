/*
 * Hosts a live preview of the feedback style and replays it when the setting changes or when
 * Replay is clicked. The request counter discards stale replays.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using LorlaVel.Desktop.ViewModels;

namespace LorlaVel.Desktop.Views;

// Settings previews are live, but they must not create a diagnostic record, so the preview window is
// created without a diagnostic sink.
public partial class FeedbackSettingsView : UserControl
{
    private FeedbackWindow? preview;
    private SettingsViewModel? model;
    /// <summary>
    /// Each style change and each unload increments this counter. If change A gets 1 and change B
    /// gets 2 while A is still waiting, A finds 1 ≠ 2 and skips its replay, so only B plays.
    /// </summary>
    private int request;

    public FeedbackSettingsView()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            model = DataContext as SettingsViewModel;
            if (model is not null) model.PropertyChanged += OnSettingsChanged;
            preview = new FeedbackWindow(() => false, null, null);
            preview.Content = null;
            PreviewHost.Content = preview.Stage;
            Play();
        };
        Unloaded += (_, _) =>
        {
            request++;
            if (model is not null) model.PropertyChanged -= OnSettingsChanged;
            PreviewHost.Content = null;
            preview?.Close();
            preview = null;
        };
    }

    private async void OnSettingsChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(SettingsViewModel.FeedbackStyle) || model is null) return;
        var version = ++request;
        // Waits for pending saves, so a style that failed to save is not previewed.
        await model.WaitForPendingSavesAsync();
        if (version == request && IsLoaded && !model.HasSaveError) Play();
    }
    private void OnReplay(object sender, RoutedEventArgs e) => Play();
    private void Play()
    {
        if (model is not null)
            preview?.PlayInlinePreview(model.FeedbackStyle, model.ReduceMotion);
    }
}
