/*
 * Shows a small confirmation card ("Recorded", "Copied" or a preview) in a popup window that never
 * takes focus and lets clicks pass through. Present decides whether to show the card at all,
 * merges rapid repeats into a "× n" counter, picks an entry animation from the settings and places
 * the window near the pointer or over an anchor window. A single DispatcherTimer then closes the
 * card. While the pointer rests over the card, the timer keeps postponing the fade-out, and the
 * fade-out hides the window when it finishes. Present, Acknowledge, StartAnimation and FadeOut
 * share the counter, the shown style and the static flag, and every diagnostic decision goes
 * through one callback that drops repeats.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using LorlaVel.Core.Diagnostics;
using LorlaVel.Core.Settings;
using LorlaVel.Desktop.Localization;
using LorlaVel.Desktop.ViewModels;
using WinForms = System.Windows.Forms;

namespace LorlaVel.Desktop.Views;

public partial class FeedbackWindow : Window
{
    /// <summary>
    /// The card lives for this long plus the style's animation duration before the first close
    /// check.
    /// </summary>
    private const int VisibleMilliseconds = 1400;
    /// <summary>
    /// Interval between close checks while the pointer stays over the card.
    /// </summary>
    private const int HoldMilliseconds = 500;
    /// <summary>
    /// Length of the exit fade and of the downward drop that goes with it.
    /// </summary>
    private const int ExitMilliseconds = 170;
    private const double ExitDrop = 6;
    /// <summary>
    /// The stroke dash offset starts here and animates to 0, so at this value the check mark is
    /// hidden and at 0 it is fully drawn.
    /// </summary>
    private const double CheckStrokeLength = 8;
    private const double StageMargin = 14;
    /// <summary>
    /// Pivot height for the Hanger swing. StartAnimation divides it by the stage height to get a
    /// relative origin.
    /// </summary>
    private const double HookY = 8;
    private readonly DispatcherTimer closeTimer = new();
    /// <summary>
    /// Gives the screen pointer position, used only by the hover check. Positioning in Present
    /// reads the cursor directly.
    /// </summary>
    private readonly Func<System.Drawing.Point> pointer;
    /// <summary>
    /// Time of the last accepted Present call. Calls that are dropped as duplicates do not move it,
    /// so the 1200 ms window counts from the last call that was shown.
    /// </summary>
    private DateTimeOffset lastRecord;
    private long lastItem;
    private int count;
    /// <summary>
    /// True when the card shows without motion. In that case pulses are skipped and FadeOut hides
    /// the window at once.
    /// </summary>
    private bool staticFeedback;
    /// <summary>
    /// Style of the card on screen. It is cleared when a fade completes, and it decides whether a
    /// repeat only pulses the card or replays the entry animation.
    /// </summary>
    private string? shownStyle;
    private readonly Func<bool> suppressNotification;
    private readonly Action<DiagnosticEvent>? observe;
    /// <summary>
    /// Last decision passed to observe, so the same decision is not reported twice in a row.
    /// </summary>
    private DiagnosticEvent? lastDecision;

    /// <summary>
    /// Passes WindowPlacement.IsFullscreen as the suppression check.
    /// </summary>
    public FeedbackWindow()
        : this(WindowPlacement.IsFullscreen) { }

    internal FeedbackWindow(
        Func<bool> suppressNotification,
        Action<DiagnosticEvent>? observe = null,
        Func<System.Drawing.Point>? pointer = null)
    {
        this.suppressNotification = suppressNotification;
        this.observe = observe;
        this.pointer = pointer ?? (() => WinForms.Cursor.Position);
        InitializeComponent();
        closeTimer.Tick += (_, _) => OnCloseTimer();
        // The native handle only exists once the source is initialized. Index -20 is GWL_EXSTYLE,
        // and the current extended styles are OR-ed with the new flags so that none of them are
        // lost.
        SourceInitialized += (_, _) =>
        {
            var window = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            var styles = GetWindowLongPtr(window, -20).ToInt64();
            // WS_EX_NOACTIVATE (0x08000000), WS_EX_TOOLWINDOW (0x80), WS_EX_TRANSPARENT (0x20):
            // takes no focus, stays out of the task switcher and lets mouse input pass through.
            SetWindowLongPtr(window, -20, new IntPtr(
                styles | 0x08000000 | 0x00000080 | 0x00000020));
        };
    }

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern IntPtr GetWindowLongPtr(IntPtr window, int index);
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern IntPtr SetWindowLongPtr(IntPtr window, int index, IntPtr value);

    /// <summary>
    /// A preview skips the enabled and suppression checks and never adds to the counter. A non-copy
    /// repeat of the same item within 1200 ms while the card is visible is ignored, with no timer
    /// restart. Example: two different items 500 ms apart give "× 2". A second Present for the same
    /// item gives nothing new.
    /// </summary>
    internal void Present(
        AppSettings settings, long itemId = 0, bool preview = false, bool copied = false,
        Window? anchor = null, System.Drawing.Point? copyPosition = null)
    {
        if (preview) observe?.Invoke(DiagnosticEvent.FeedbackPreviewRequested);
        if (!preview && !settings.FeedbackEnabled)
        {
            ObserveDecision(DiagnosticEvent.FeedbackDisabled);
            Hide();
            return;
        }
        if (!preview && suppressNotification())
        {
            ObserveDecision(DiagnosticEvent.FeedbackSuppressedByFullscreen);
            Hide();
            return;
        }
        var now = DateTimeOffset.UtcNow;
        var coalesce = IsVisible
            && now - lastRecord < TimeSpan.FromMilliseconds(1200);
        if (!preview && !copied && coalesce && lastItem == itemId) return;
        // Any call that is not a preview and falls inside the window adds one, even for the same
        // item when it was copied. Otherwise the counter starts again at 1.
        count = !preview && coalesce ? count + 1 : 1;
        lastRecord = now;
        lastItem = itemId;
        Message.Text = UiText.Get(preview ? "PreviewRecorded" : copied ? "Copied" : "Recorded")
            + (count > 1 ? " × " + count : "");
        // The timer is restarted below with a fresh interval, so each accepted call extends the
        // card's life.
        closeTimer.Stop();
        var style = settings.ReduceMotion || !SystemParameters.ClientAreaAnimation
            ? FeedbackStyles.None : settings.FeedbackStyle;
        // ResolveDecision checks the same two conditions as the line above, in the same order, so
        // the reported decision matches the style that actually plays.
        ObserveDecision(ResolveDecision(settings, SystemParameters.ClientAreaAnimation));
        staticFeedback = style == FeedbackStyles.None;
        int duration;
        // A repeat with the same style while the card is fully opaque only pulses the badge and
        // adds no duration. During a fade the opacity drops below .99, so the entry animation
        // replays instead.
        if (count > 1 && style == shownStyle && IsCardResting())
            duration = Acknowledge();
        else duration = StartAnimation(style);
        // Without an anchor, the card goes near copyPosition or the current cursor. With an
        // anchor, a SearchWindow supplies its card bounds. Any other window is inset 24 on each
        // side, 20 at the top and 40 at the bottom: a 400×300 window at (100,100) gives
        // (124,120,352,240).
        if (anchor is null)
            WindowPlacement.PositionNearPointer(
                this,
                copyPosition ?? WinForms.Cursor.Position);
        else WindowPlacement.Position(this, new System.Windows.Interop.WindowInteropHelper(anchor).Handle, anchor is SearchWindow search ? search.CardBounds : new Rect(anchor.Left + 24, anchor.Top + 20, anchor.Width - 48, anchor.Height - 60));
        shownStyle = style;
        Show();
        // For example, a style lasting 300 ms gives a first close check after 1700 ms, and a
        // pulse-only repeat gives 1400 ms.
        closeTimer.Interval = TimeSpan.FromMilliseconds(VisibleMilliseconds + duration);
        closeTimer.Start();
    }

    private bool IsCardResting() => IsVisible && Stage.Opacity > .99;

    /// <summary>
    /// Compact styles size themselves to the text, so the width is measured again for the longer "×
    /// n" text. Math.Max lets the width grow but never shrink. The layered styles keep their fixed
    /// width.
    /// </summary>
    private int Acknowledge()
    {
        if (shownStyle is not (FeedbackStyles.Stack or FeedbackStyles.Hanger))
        {
            FeedbackContent.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Width = Math.Max(Width, CompactWidth());
        }
        if (staticFeedback) return 0;
        var target = (ScaleTransform)CheckBadge.RenderTransform;
        Pulse(target, ScaleTransform.ScaleXProperty);
        Pulse(target, ScaleTransform.ScaleYProperty);
        Glow(0);
        return 0;
    }

    /// <summary>
    /// Plays a style in place, with no counting, timer, positioning or diagnostics. Unlike Present,
    /// it also falls back to the static card under high contrast.
    /// </summary>
    internal void PlayInlinePreview(string style, bool reduceMotion)
    {
        Message.Text = UiText.Get("Copied");
        StartAnimation(!reduceMotion && SystemParameters.ClientAreaAnimation
            && !SystemParameters.HighContrast ? style : FeedbackStyles.None);
        // Set after StartAnimation, because that method assigns Width and Height first.
        Stage.Width = Width - 28;
        Stage.Height = Height - 28;
    }

    /// <summary>
    /// Reads DesiredSize, so FeedbackContent must be measured first. Content 150.3 wide with
    /// padding 12+12 gives ceil(150.3+24+28) = 203.
    /// </summary>
    private double CompactWidth() =>
        Math.Ceiling(FeedbackContent.DesiredSize.Width + Card.Padding.Left + Card.Padding.Right + 28);

    /// <summary>
    /// Sets the window size and card layout for the style, clears any motion still running, then
    /// starts that style's animations. It returns the style's duration in milliseconds, which
    /// Present adds to the visible time. The casts below expect CardLayer's transform group to hold
    /// Scale, Translate and Rotate in that order, and the Stage group to hold Rotate then
    /// Translate; a different order throws InvalidCastException.
    /// </summary>
    private int StartAnimation(string style)
    {
        var duration = FeedbackChoice.GetDurationMilliseconds(style);
        var layered = style is FeedbackStyles.Stack or FeedbackStyles.Hanger;
        FeedbackContent.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Width = layered ? 262 : CompactWidth();
        Height = style switch { FeedbackStyles.Hanger => 148, _ when layered => 96, _ => 70 };
        Card.BorderThickness = new Thickness(layered ? 1 : 0);
        CardLayer.Margin = style switch
        {
            FeedbackStyles.Stack => new Thickness(StageMargin, 18, 0, 0),
            FeedbackStyles.Hanger => new Thickness(0, 56, 12, 10),
            _ => new Thickness(0)
        };
        BackCard.Margin = new Thickness(2, 4, 24, 18);
        MiddleCard.Margin = new Thickness(8, 9, 16, 12);
        HangerDecoration.Visibility = style == FeedbackStyles.Hanger ? Visibility.Visible : Visibility.Collapsed;
        BackCard.Visibility = style == FeedbackStyles.Stack ? Visibility.Visible : Visibility.Collapsed;
        MiddleCard.Visibility = BackCard.Visibility;
        // Clears held end values from the previous run, so a replay never starts from a
        // mid-animation pose.
        ResetMotion();
        if (style == FeedbackStyles.None) return duration;
        var group = (TransformGroup)CardLayer.RenderTransform;
        var scale = (ScaleTransform)group.Children[0];
        var move = (TranslateTransform)group.Children[1];
        var rotate = (RotateTransform)group.Children[2];
        if (style == FeedbackStyles.Micro)
        {
            // BackEase overshoots slightly past 1 before it settles, which gives a small pop from
            // 92 %.
            Animate(scale, ScaleTransform.ScaleXProperty, .92, 1, duration, new BackEase { Amplitude = .3 });
            Animate(scale, ScaleTransform.ScaleYProperty, .92, 1, duration, new BackEase { Amplitude = .3 });
            Animate(CardLayer, OpacityProperty, 0, 1, 160, new CubicEase());
            DrawCheck(80);
            Glow(160);
        }
        else if (style == FeedbackStyles.Slide)
        {
            Animate(move, TranslateTransform.YProperty, 18, 0, duration, new CubicEase());
            Animate(CardLayer, OpacityProperty, 0, 1, 180, new CubicEase());
            DrawCheck(140);
        }
        else if (style == FeedbackStyles.Stack)
        {
            // The two back cards slide in from the left at different speeds, which fans the stack
            // out behind the top card.
            Animate(BackCard.RenderTransform, TranslateTransform.XProperty, -22, 0, 260, new CubicEase());
            Animate(MiddleCard.RenderTransform, TranslateTransform.XProperty, -14, 0, 300, new CubicEase());
            Animate(move, TranslateTransform.YProperty, -14, 0, duration, new BackEase { Amplitude = .35 });
            Animate(rotate, RotateTransform.AngleProperty, -6, 0, duration, new BackEase { Amplitude = .4 });
            Animate(CardLayer, OpacityProperty, 0, 1, 140, new CubicEase());
            DrawCheck(220);
        }
        else if (style == FeedbackStyles.Hanger)
        {
            var tilt = (RotateTransform)((TransformGroup)Stage.RenderTransform).Children[0];
            var drop = (TranslateTransform)((TransformGroup)Stage.RenderTransform).Children[1];
            // Puts the pivot at the hook. For Hanger, 8 / (148 − 28) ≈ 0.067 of the stage height,
            // so the stage swings from near its top.
            Stage.RenderTransformOrigin = new Point(.5, HookY / Math.Max(1, Height - 28));
            Animate(drop, TranslateTransform.YProperty, -18, 0, 200, new CubicEase());
            // A damped swing: −9° at the start, 6° at 150 ms, −3.2° at 240 ms, 1.4° at 320 ms,
            // then resting at 0 when the duration ends.
            var swing = new DoubleAnimationUsingKeyFrames();
            swing.KeyFrames.Add(new EasingDoubleKeyFrame(-9, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            swing.KeyFrames.Add(Swing(6, 150));
            swing.KeyFrames.Add(Swing(-3.2, 240));
            swing.KeyFrames.Add(Swing(1.4, 320));
            swing.KeyFrames.Add(Swing(0, duration));
            tilt.BeginAnimation(RotateTransform.AngleProperty, swing);
            // The fade-in is on Stage rather than CardLayer, so the hook decoration fades in with
            // the card.
            Animate(Stage, OpacityProperty, 0, 1, 120, new CubicEase());
            DrawCheck(260);
        }
        return duration;
    }

    private static EasingDoubleKeyFrame Swing(double angle, int milliseconds) =>
        new(angle, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(milliseconds)),
            new SineEase { EasingMode = EasingMode.EaseInOut });
    /// <summary>
    /// Puts every animated property back to rest: opacities at 1, offsets and angles at 0, scales
    /// at 1, the check fully drawn and the glow invisible. Resetting Stage opacity also replaces
    /// any fade-out still running. If that replaced fade still reports completion, the opacity
    /// check in its handler keeps the new card from being hidden.
    /// </summary>
    private void ResetMotion()
    {
        Release(Stage, OpacityProperty, 1);
        var stage = (TransformGroup)Stage.RenderTransform;
        Release((RotateTransform)stage.Children[0], RotateTransform.AngleProperty, 0);
        Release((TranslateTransform)stage.Children[1], TranslateTransform.YProperty, 0);
        Release(CardLayer, OpacityProperty, 1);
        var group = (TransformGroup)CardLayer.RenderTransform;
        Release((ScaleTransform)group.Children[0], ScaleTransform.ScaleXProperty, 1);
        Release((ScaleTransform)group.Children[0], ScaleTransform.ScaleYProperty, 1);
        Release((TranslateTransform)group.Children[1], TranslateTransform.YProperty, 0);
        Release((RotateTransform)group.Children[2], RotateTransform.AngleProperty, 0);
        Release((TranslateTransform)BackCard.RenderTransform, TranslateTransform.XProperty, 0);
        Release((TranslateTransform)MiddleCard.RenderTransform, TranslateTransform.XProperty, 0);
        var badge = (ScaleTransform)CheckBadge.RenderTransform;
        Release(badge, ScaleTransform.ScaleXProperty, 1);
        Release(badge, ScaleTransform.ScaleYProperty, 1);
        Release(CheckMark, System.Windows.Shapes.Path.StrokeDashOffsetProperty, 0);
        Release(CheckGlow, OpacityProperty, 0);
        var glow = (ScaleTransform)CheckGlow.RenderTransform;
        Release(glow, ScaleTransform.ScaleXProperty, 1);
        Release(glow, ScaleTransform.ScaleYProperty, 1);
    }

    private static void Release(
        IAnimatable target,
        DependencyProperty property,
        double value)
    {
        // Removing the animation first matters: a finished animation keeps holding its end value,
        // which would hide the local value set next.
        target.BeginAnimation(property, null);
        ((DependencyObject)target).SetValue(property, value);
    }

    /// <summary>
    /// Draws the check over 220 ms after the delay by running its dash offset from
    /// CheckStrokeLength down to 0.
    /// </summary>
    private void DrawCheck(int delay)
    {
        CheckMark.BeginAnimation(
            System.Windows.Shapes.Path.StrokeDashOffsetProperty,
            new DoubleAnimation(CheckStrokeLength, 0, TimeSpan.FromMilliseconds(220))
            {
                BeginTime = TimeSpan.FromMilliseconds(delay),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            });
        // The local value keeps the check hidden during the BeginTime delay, before the animation
        // starts to control it.
        CheckMark.StrokeDashOffset = CheckStrokeLength;
    }

    /// <summary>
    /// A ring around the badge grows from 0.8 to 1.9 times its size while fading from 0.9 to 0 over
    /// 460 ms. Before the delay ends, its reset opacity of 0 keeps it invisible.
    /// </summary>
    private void Glow(int delay)
    {
        var transform = (ScaleTransform)CheckGlow.RenderTransform;
        var duration = TimeSpan.FromMilliseconds(460);
        var wait = TimeSpan.FromMilliseconds(delay);
        foreach (var property in new[] { ScaleTransform.ScaleXProperty, ScaleTransform.ScaleYProperty })
            transform.BeginAnimation(property, new DoubleAnimation(.8, 1.9, duration)
            {
                BeginTime = wait,
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            });
        CheckGlow.BeginAnimation(OpacityProperty, new DoubleAnimation(.9, 0, duration)
        {
            BeginTime = wait,
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
        });
    }

    /// <summary>
    /// Bumps the scale to 1.18 at 90 ms and back to 1 at 220 ms. It is used for both axes of the
    /// badge on repeats.
    /// </summary>
    private static void Pulse(IAnimatable target, DependencyProperty property)
    {
        var animation = new DoubleAnimationUsingKeyFrames();
        animation.KeyFrames.Add(new EasingDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        animation.KeyFrames.Add(new EasingDoubleKeyFrame(1.18,
            KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(90)),
            new CubicEase { EasingMode = EasingMode.EaseOut }));
        animation.KeyFrames.Add(new EasingDoubleKeyFrame(1,
            KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(220)),
            new CubicEase { EasingMode = EasingMode.EaseInOut }));
        target.BeginAnimation(property, animation);
    }

    /// <summary>
    /// The user preference is checked before the system setting, so with both set the result is
    /// ReducedByPreference. A style outside the five listed throws ArgumentOutOfRangeException
    /// unless one of those two checks returns first.
    /// </summary>
    internal static DiagnosticEvent ResolveDecision(AppSettings settings, bool systemAnimations)
    {
        if (settings.ReduceMotion) return DiagnosticEvent.FeedbackReducedByPreference;
        if (!systemAnimations) return DiagnosticEvent.FeedbackReducedByWindows;
        return settings.FeedbackStyle switch
        {
            FeedbackStyles.Micro => DiagnosticEvent.FeedbackMicro,
            FeedbackStyles.Slide => DiagnosticEvent.FeedbackSlide,
            FeedbackStyles.Stack => DiagnosticEvent.FeedbackStack,
            FeedbackStyles.Hanger => DiagnosticEvent.FeedbackHanger,
            FeedbackStyles.None => DiagnosticEvent.FeedbackStatic,
            _ => throw new ArgumentOutOfRangeException(nameof(settings))
        };
    }

    /// <summary>
    /// Example: Micro, Micro, Disabled, Micro reports Micro, Disabled, Micro. Preview requests are
    /// sent to observe directly and do not update this state.
    /// </summary>
    private void ObserveDecision(DiagnosticEvent decision)
    {
        if (lastDecision == decision) return;
        observe?.Invoke(decision);
        lastDecision = decision;
    }

    private static void Animate(IAnimatable target, DependencyProperty property,
        double from, double to, int milliseconds, EasingFunctionBase easing)
    {
        // Every caller gets EaseOut, whatever mode its easing object had.
        easing.EasingMode = EasingMode.EaseOut;
        var animation = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(milliseconds))
        {
            EasingFunction = easing
        };
        target.BeginAnimation(property, animation);
    }

    /// <summary>
    /// While the pointer is over the card, the timer keeps ticking every 500 ms. The first tick
    /// after the pointer leaves starts the fade-out.
    /// </summary>
    private void OnCloseTimer()
    {
        if (IsPointerOverCard())
        {
            closeTimer.Interval = TimeSpan.FromMilliseconds(HoldMilliseconds);
            return;
        }
        FadeOut();
    }

    private bool IsPointerOverCard()
    {
        // PointToScreen throws when the visual has no presentation source, so a hidden or
        // unconnected window counts as not hovered.
        if (!IsVisible || PresentationSource.FromVisual(this) is null) return false;
        var position = pointer();
        // Both corners are in screen pixels, like the WinForms cursor position. Only CardLayer
        // counts, so transparent margins around the card do not hold it open.
        var origin = CardLayer.PointToScreen(new Point(0, 0));
        var bounds = new Rect(origin, CardLayer.PointToScreen(
            new Point(CardLayer.ActualWidth, CardLayer.ActualHeight)));
        return bounds.Contains(new Point(position.X, position.Y));
    }

    /// <summary>
    /// The static card hides at once and keeps shownStyle. That causes no pulse later, because
    /// IsCardResting also requires the window to be visible.
    /// </summary>
    private void FadeOut()
    {
        closeTimer.Stop();
        if (staticFeedback)
        {
            Hide();
            return;
        }
        var duration = TimeSpan.FromMilliseconds(ExitMilliseconds);
        var drop = (TranslateTransform)((TransformGroup)Stage.RenderTransform).Children[1];
        // Both animations have only a To value, so they start from wherever the stage is now.
        drop.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(ExitDrop, duration) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn } });
        var fade = new DoubleAnimation(0, duration) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn } };
        fade.Completed += (_, _) =>
        {
            // Hides only if the opacity really reached zero. Clearing shownStyle makes the next
            // card replay its entry animation instead of a pulse.
            if (Stage.Opacity < .01) { Hide(); shownStyle = null; }
        };
        Stage.BeginAnimation(OpacityProperty, fade);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Stopping the timer means no tick reaches OnCloseTimer after the window has closed.
        closeTimer.Stop();
        base.OnClosed(e);
    }
}
