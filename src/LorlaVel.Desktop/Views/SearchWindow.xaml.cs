/*
 * Runs the search view model in a popup. The popup hides on Escape, on close, and when focus
 * leaves for a window it doesn't own. Keys and button clicks become SearchAction requests raised
 * through ActionRequested for controllers to carry out. The model's PropertyChanged scrolls the
 * lists, loads the selected image preview, and opens or folds the frequent pane. Opening the pane
 * may widen the window leftwards; widened records by how much, so folding gives the width back. A
 * window hook notes when the person has moved or resized the popup.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using LorlaVel.Core.Settings;
using LorlaVel.Desktop.Interop;
using LorlaVel.Desktop.ViewModels;

namespace LorlaVel.Desktop.Views;

// The search popup. It hides rather than closes, and leaves to its controllers everything that needs the
// clipboard, the vault or a dialog.
public partial class SearchWindow : Window
{
    /// <summary>
    /// WM_EXITSIZEMOVE, sent when a move or resize loop ends.
    /// </summary>
    private const int ExitSizeMoveMessage = 0x0232;
    private readonly FoldHinge hinge;
    /// <summary>
    /// DIPs the window grew by to fit the frequent pane. Zero while not widened.
    /// </summary>
    private double widened;

    internal event Action<SearchAction>? ActionRequested;
    internal event Action? SettingsRequested;
    internal bool IsExiting { get; set; }
    internal bool HasUserPlacement { get; private set; }

    public SearchWindow()
    {
        InitializeComponent();
        hinge = new FoldHinge(FrequentSheet, FrequentViewport, FrequentProjection, FrequentShade, FrequentHighlight);
        // The hook needs the native handle, which exists only from SourceInitialized on.
        SourceInitialized += (_, _) => HwndSource.FromHwnd(new WindowInteropHelper(this).Handle).AddHook(Hook);
        DataContextChanged += (_, e) =>
        {
            // Moves the subscription when the DataContext changes, so a replaced model stops
            // driving this window.
            if (e.OldValue is SearchViewModel old) old.PropertyChanged -= OnModelChanged;
            if (e.NewValue is SearchViewModel model) model.PropertyChanged += OnModelChanged;
        };
        IsVisibleChanged += (_, e) =>
        {
            // Hiding turns the preview off and clears the image. Showing reloads it for the
            // current selection.
            Model.SetPreviewActive((bool)e.NewValue);
            UpdatePreviewImage();
            if (!(bool)e.NewValue) Model.CloseFrequentFold(restoreSelection: false);
        };
        // A keyboard popup: after a click on one of its buttons, typing goes back to the search box.
        AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((_, _) =>
        {
            if (IsActive) SearchBox.Focus();
        }));
        // Run later through the dispatcher, so HideUnlessOwnDialog reads window state after the
        // Deactivated event has returned.
        Deactivated += (_, _) => Dispatcher.BeginInvoke(HideUnlessOwnDialog);
        Closed += (_, _) => Model.PropertyChanged -= OnModelChanged;
    }

    private SearchViewModel Model => (SearchViewModel)DataContext;

    // The card's rectangle in screen DIPs.
    internal Rect CardBounds
    {
        get
        {
            // Card bounds relative to the window, then shifted by Left and Top. Both are in DIPs,
            // so no DPI step is needed. A card at (20, 16) in a window at (400, 300) gives (420,
            // 316).
            var bounds = Card.TransformToAncestor(this).TransformBounds(new Rect(Card.RenderSize));
            bounds.Offset(Left, Top);
            return bounds;
        }
    }

    internal void ShowPopup()
    {
        // Ends any fade left from the last copy before the popup appears.
        ClearCopyConfirmation();
        Show();
    }

    internal void ClearCopyConfirmation()
    {
        // The animation must be removed first, or it would keep overriding the Opacity set next.
        CopyConfirmation.BeginAnimation(OpacityProperty, null);
        CopyConfirmation.Opacity = 0;
    }

    internal void ShowCopyConfirmation(bool reduceMotion)
    {
        var fade = new DoubleAnimationUsingKeyFrames();
        // Fades in over 150 ms, holds until 1050 ms and is gone by 1200 ms. With reduceMotion,
        // discrete frames show it fully from 150 to 1200 ms.
        foreach (var (opacity, milliseconds) in new[] { (0d, 0), (1d, 150), (1d, 1050), (0d, 1200) })
        {
            var time = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(milliseconds));
            fade.KeyFrames.Add(reduceMotion ? new DiscreteDoubleKeyFrame(opacity, time) : new LinearDoubleKeyFrame(opacity, time));
        }
        CopyConfirmation.BeginAnimation(OpacityProperty, fade);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!IsExiting)
        {
            // Unless IsExiting is set, closing only hides, so the window and its model survive for
            // the next show.
            e.Cancel = true;
            Hide();
        }
        base.OnClosing(e);
    }

    // A move or resize loop ends only when the person moved or resized the window.
    private nint Hook(nint hwnd, int message, nint wparam, nint lparam, ref bool handled)
    {
        // Once set, HasUserPlacement stays true.
        if (message == ExitSizeMoveMessage) HasUserPlacement = true;
        // handled stays false, so WPF still processes every message.
        return IntPtr.Zero;
    }

    // Dialogs the window owns, and message boxes it opens, keep it on screen.
    private void HideUnlessOwnDialog()
    {
        // Stays open while active, does nothing if already hidden, and stays open while it owns a
        // WPF window.
        if (IsActive || !IsVisible || OwnedWindows.Count > 0) return;
        var owner = WindowsInterop.GetWindow(WindowsInterop.GetForegroundWindow(), WindowsInterop.GetWindowOwner);
        // An unowned foreground window gives an owner of zero, which never matches, so the popup
        // hides.
        if (owner != new WindowInteropHelper(this).Handle) Hide();
    }

    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            // Scrolls only when a row is selected. A null selection does nothing.
            case nameof(SearchViewModel.ListSelection) when Model.ListSelection is { } row:
                ResultsList.ScrollIntoView(row);
                break;
            case nameof(SearchViewModel.FrequentSelection) when Model.FrequentSelection is { } row:
                FrequentList.ScrollIntoView(row);
                break;
            case nameof(SearchViewModel.Selected):
                UpdatePreviewImage();
                break;
            case nameof(SearchViewModel.IsFrequentFoldOpen):
                UpdateFrequentPane(Model.IsFrequentFoldOpen);
                break;
        }
    }

    private void UpdatePreviewImage()
    {
        // Clearing first means a skipped or failed load shows no image rather than the previous
        // one.
        PreviewImage.Source = null;
        if (!IsVisible || Model.Selected?.History?.ImagePath is not { } path) return;
        // A missing or unreadable file, or a bad path, leaves the preview empty instead of
        // throwing.
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            // OnLoad reads the whole file during EndInit, so the file isn't held open afterwards.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.UriSource = new Uri(path);
            image.EndInit();
            image.Freeze();
            PreviewImage.Source = image;
        }
        catch (Exception error) when (error is IOException or NotSupportedException or UriFormatException) { }
    }

    // The frequent pane unfolds to the left of the card; the window widens for it where the screen allows.
    private void UpdateFrequentPane(bool open)
    {
        // Animates only if the window is shown, the model's motion settings allow it, and Windows
        // animations are on outside high contrast. Otherwise the pane snaps.
        var animate = IsVisible && !Model.ReduceMotion && Model.FrequentEffect != FrequentEffects.None
            && SystemParameters.ClientAreaAnimation && !SystemParameters.HighContrast;
        // Stops any running fold, so a snap doesn't race an animation.
        if (!animate) hinge.Stop();
        if (!open)
        {
            // Folded runs when the closing animation ends, or at once without animation.
            if (animate) hinge.Close(Folded);
            else Folded();
            return;
        }
        // Widens once per opening and only while visible. A hidden window opens the pane without
        // resizing.
        if (widened == 0 && IsVisible)
        {
            var area = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(this).Handle).WorkingArea;
            var dpi = VisualTreeHelper.GetDpi(this);
            // Screen gives the work area in physical pixels; dividing by the DPI scale gives DIPs.
            // At 150%, a 2880-pixel area becomes 1920 DIPs wide.
            var workArea = new Rect(area.Left / dpi.DpiScaleX, area.Top / dpi.DpiScaleY, area.Width / dpi.DpiScaleX, area.Height / dpi.DpiScaleY);
            // When FrequentBounds gives null, the pane opens within the current width.
            if (WindowPlacement.FrequentBounds(new Rect(Left, Top, ActualWidth, ActualHeight), workArea, FrequentPane.Width) is { } bounds)
            {
                WindowPlacement.SetBounds(this, bounds);
                widened = FrequentPane.Width;
            }
        }
        FrequentPane.Visibility = Visibility.Visible;
        if (!animate) return;
        // Measures the newly visible pane before the hinge starts.
        UpdateLayout();
        hinge.Open(() => { }, Model.FrequentEffect);
    }

    private void Folded()
    {
        FrequentPane.Visibility = Visibility.Collapsed;
        if (widened > 0)
            WindowPlacement.SetBounds(this, new Rect(Left + widened, Top, ActualWidth - widened, ActualHeight));
        widened = 0;
    }

    private void ToggleFrequent()
    {
        if (Model.IsFrequentFoldOpen) Model.CloseFrequentFold(restoreSelection: true);
        else Model.OpenFrequentFold();
    }

    private async void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        var model = Model;
        switch (e.Key)
        {
            // Enter on a focused button is left to that button.
            case Key.Enter when e.OriginalSource is not ButtonBase:
                e.Handled = true;
                // Shift+Enter copies. Enter alone, or with any other modifiers, pastes.
                var action = Keyboard.Modifiers == ModifierKeys.Shift ? SearchAction.Copy : SearchAction.Paste;
                // Awaited before the action is raised.
                await model.CompleteQueryAsync();
                ActionRequested?.Invoke(action);
                break;
            case Key.Up or Key.Down:
                e.Handled = true;
                var offset = e.Key == Key.Up ? -1 : 1;
                if (model.IsFrequentFoldOpen) model.MoveFrequentSelection(offset);
                else model.MoveSelection(offset);
                break;
            case Key.Escape:
                e.Handled = true;
                // Each Escape steps back one layer: first the fold, then the query, then the
                // popup.
                if (model.IsFrequentFoldOpen) model.CloseFrequentFold(restoreSelection: true);
                else if (model.Query.Length > 0) model.ClearQueryCommand.Execute(null);
                else Hide();
                break;
            case Key.F2:
                e.Handled = true;
                ActionRequested?.Invoke(SearchAction.Rename);
                break;
            case Key.F4:
                e.Handled = true;
                ToggleFrequent();
                break;
            // Raises Delete only when the search box lacks focus or is empty. Otherwise the key
            // edits the text.
            case Key.Delete when !SearchBox.IsKeyboardFocusWithin || SearchBox.Text.Length == 0:
                e.Handled = true;
                ActionRequested?.Invoke(SearchAction.Delete);
                break;
        }
    }

    private void OnAction(object sender, RoutedEventArgs e) =>
        ActionRequested?.Invoke(Enum.Parse<SearchAction>((string)((FrameworkElement)sender).Tag));

    private void OnCopyText(object sender, RoutedEventArgs e)
    {
        Model.ShowExtractedTextCommand.Execute(null);
        ActionRequested?.Invoke(SearchAction.Copy);
    }

    private void OnSettings(object sender, RoutedEventArgs e) => SettingsRequested?.Invoke();

    private void OnToggleFrequent(object sender, RoutedEventArgs e) => ToggleFrequent();

    /// <summary>
    /// DragMove runs a move loop, and the hook records its end as user placement.
    /// </summary>
    private void OnDragCard(object sender, MouseButtonEventArgs e) => DragMove();
}
