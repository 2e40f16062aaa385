/*
 * Animates a pane opening or closing as a 3D fold. Prepare snapshots the live sheet into a bitmap
 * on a single quad in a Viewport3D and hides the sheet. Animate then drives the Progress
 * dependency property toward 0 or 1, and each change re-poses the quad through UpdatePose. Finish
 * tears the scene down and shows the real sheet again, and a request counter shared by Animate,
 * Stop and Finish lets a newer call override an older animation's completion.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using LorlaVel.Core.Settings;

namespace LorlaVel.Desktop.Views;

internal sealed class FoldHinge : Animatable
{
    internal const double FoldedAngle = -70;
    internal const int OpenMilliseconds = 420;
    internal const int CloseMilliseconds = 260;
    /// <summary>
    /// Progress runs from 0 (folded) to 1 (open); it defaults to 1 so an idle hinge reads as open.
    /// </summary>
    private static readonly DependencyProperty ProgressProperty =
        DependencyProperty.Register(
            nameof(Progress),
            typeof(double),
            typeof(FoldHinge),
            new PropertyMetadata(1d, OnProgressChanged)
        );
    private readonly FrameworkElement sheet;
    private readonly Viewport3D viewport;
    private readonly Canvas projection;
    private readonly UIElement shade;
    private readonly UIElement highlight;
    private readonly PerspectiveCamera camera = new()
    {
        LookDirection = new Vector3D(0, 0, -1),
        UpDirection = new Vector3D(0, 1, 0),
        FieldOfView = 30,
    };
    private readonly DiffuseMaterial face = new();
    private readonly GeometryModel3D panel = new();
    private readonly AxisAngleRotation3D rotation = new(new Vector3D(0, 1, 0), 0);
    private readonly TranslateTransform3D translation = new();
    private readonly RotateTransform3D turn;
    private double width;
    private double height;
    /// <summary>
    /// Bumped by each Animate and Stop; an animation's Completed handler acts only if its captured
    /// value is still current, so a superseded animation ends silently without cleanup or callback.
    /// </summary>
    private int request;
    private bool isOpening;
    /// <summary>
    /// Set by Open only while idle, so Close and any reversal mid-turn keep the effect already in
    /// play.
    /// </summary>
    private string effect = FrequentEffects.Fold;

    internal FoldHinge(
        FrameworkElement sheet,
        Viewport3D viewport,
        Canvas projection,
        UIElement shade,
        UIElement highlight
    )
    {
        this.sheet = sheet;
        this.viewport = viewport;
        this.projection = projection;
        this.shade = shade;
        this.highlight = highlight;
        turn = new RotateTransform3D(rotation);

        Transform3DGroup transform = new();
        transform.Children.Add(turn);
        transform.Children.Add(translation);
        panel.Transform = transform;
        panel.Material = face;

        Model3DGroup scene = new();
        scene.Children.Add(new AmbientLight(Colors.White));
        scene.Children.Add(panel);
        viewport.Camera = camera;
        viewport.Children.Add(new ModelVisual3D { Content = scene });
    }

    protected override Freezable CreateInstanceCore() =>
        throw new NotSupportedException("A live pane transition cannot be cloned.");

    internal bool IsTurning { get; private set; }
    internal double Angle => rotation.Angle;
    internal double Progress => (double)GetValue(ProgressProperty);

    /// <summary>
    /// When already turning, the existing snapshot is kept and the turn reverses from its current
    /// Progress instead of restarting at 0.
    /// </summary>
    internal void Open(Action atRest, string style = FrequentEffects.Fold)
    {
        if (!IsTurning)
        {
            effect = style;
            Prepare(0);
        }
        isOpening = true;
        Animate(1, atRest);
    }

    internal void Close(Action folded)
    {
        if (!IsTurning)
            Prepare(1);
        isOpening = false;
        Animate(0, folded);
    }

    /// <summary>
    /// Jumps an in-flight opening straight to rest; the atRest callback is not invoked because Stop
    /// invalidates that animation's completion.
    /// </summary>
    internal bool CommitOpening()
    {
        if (!IsTurning || !isOpening)
            return false;
        Stop();
        return true;
    }

    internal void Stop()
    {
        request++;
        Finish();
    }

    /// <summary>
    /// Size comes from the sheet's current layout, so it must already be measured; the bitmap is
    /// rendered at device DPI and is at least 1×1 pixel.
    /// </summary>
    private void Prepare(double progress)
    {
        width = sheet.ActualWidth;
        height = sheet.ActualHeight;
        DpiScale dpi = VisualTreeHelper.GetDpi(sheet);
        RenderTargetBitmap bitmap = new(
            Math.Max(1, (int)Math.Ceiling(width * dpi.DpiScaleX)),
            Math.Max(1, (int)Math.Ceiling(height * dpi.DpiScaleY)),
            dpi.PixelsPerInchX,
            dpi.PixelsPerInchY,
            PixelFormats.Pbgra32
        );
        bitmap.Render(sheet);
        bitmap.Freeze();
        face.Brush = new ImageBrush(bitmap);

        MeshGeometry3D mesh = new();
        // WPF 3D has y pointing up, so the quad hangs from the origin toward negative y; both
        // triangles wind counter-clockwise to face the camera on +z.
        mesh.Positions = new Point3DCollection
        {
            new(0, 0, 0), new(width, 0, 0), new(width, -height, 0), new(0, -height, 0),
        };
        mesh.TextureCoordinates = new PointCollection { new(0, 0), new(1, 0), new(1, 1), new(0, 1) };
        mesh.TriangleIndices = new Int32Collection { 0, 3, 2, 0, 2, 1 };
        mesh.Freeze();
        panel.Geometry = mesh;
        turn.CenterX = width;
        turn.CenterY = -height / 2;
        // The hinge turns about the y axis at the right edge, mid-height. With a 30° field of
        // view, a camera distance of width/2 / tan 15° makes the quad exactly fill the view
        // horizontally: a 72-wide sheet gives z ≈ 134.4.
        camera.Position = new(width / 2, -height / 2, width / 2 / Math.Tan(Math.PI * 15 / 180));
        // IsTurning is still false here, so this change's callback does nothing; the pose is
        // applied once by the explicit call below.
        SetValue(ProgressProperty, progress);
        IsTurning = true;
        UpdatePose();
        sheet.Opacity = 0;
        sheet.IsHitTestVisible = false;
        viewport.Visibility = Visibility.Visible;
    }

    private void Animate(double target, Action completed)
    {
        int version = ++request;
        double start = Progress;
        // Close takes 260 ms; opening takes 440 ms for Accordion, 300 for Lift, 420 otherwise,
        // scaled by the distance left: a Fold open from 0.4 runs 420 × 0.6 = 252 ms.
        int duration = target == 0
            ? CloseMilliseconds
            : effect == FrequentEffects.Accordion ? 440 : effect == FrequentEffects.Lift ? 300 : OpenMilliseconds;
        TimeSpan physical = TimeSpan.FromMilliseconds(Math.Max(1, duration * Math.Abs(target - start)));
        DoubleAnimationUsingKeyFrames animation = new() { Duration = physical };
        animation.KeyFrames.Add(new LinearDoubleKeyFrame(start, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        // Accordion adds a waypoint at Progress .12, reached at 130/440 of the duration when
        // opening or 310/440 when closing; it is skipped if the start already lies beyond it.
        if (effect == FrequentEffects.Accordion && target == 1 && start < .12)
            animation.KeyFrames.Add(new SplineDoubleKeyFrame(
                .12,
                KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(physical.TotalMilliseconds * 130 / 440)),
                new KeySpline(.2, 0, .4, 1)
            ));
        else if (effect == FrequentEffects.Accordion && target == 0 && start > .12)
            animation.KeyFrames.Add(new SplineDoubleKeyFrame(
                .12,
                KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(physical.TotalMilliseconds * 310 / 440)),
                new KeySpline(.2, 0, .4, 1)
            ));
        animation.KeyFrames.Add(new SplineDoubleKeyFrame(
            target,
            KeyTime.FromTimeSpan(physical),
            new KeySpline(.2, 0, .2, 1)
        ));
        animation.Completed += (_, _) =>
        {
            if (version != request)
                return;
            Finish();
            completed();
        };
        BeginAnimation(ProgressProperty, animation);
    }

    private static void OnProgressChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args) =>
        ((FoldHinge)sender).UpdatePose();

    private void UpdatePose()
    {
        if (!IsTurning)
            return;
        // Example for Fold at Progress 0.5: foldedness 0.5 gives a rotation of -35°.
        double foldedness = 1 - Progress;
        rotation.Angle = (effect == FrequentEffects.Lift ? -25 : FoldedAngle) * foldedness;
        translation.OffsetX = effect == FrequentEffects.Lift ? 16 * foldedness : 0;
        translation.OffsetZ = effect == FrequentEffects.Lift ? -8 * foldedness : 0;
        // The hidden sheet grows from the divider; the rear panel is clipped away.
        viewport.Clip = new RectangleGeometry(new Rect(width * foldedness, 0, width * Progress, height));
        // Shade peaks mid-turn (0.22, or 0.12 for Lift, at Progress 0.5) and is zero at both ends.
        shade.Opacity = Math.Sin(Math.PI * Progress) * (effect == FrequentEffects.Lift ? .12 : .22);
        highlight.Opacity = 0;
    }

    /// <summary>
    /// IsTurning is cleared first, so removing the animation (which resets Progress to its base
    /// value) does not re-pose the scene.
    /// </summary>
    private void Finish()
    {
        IsTurning = false;
        BeginAnimation(ProgressProperty, null);
        rotation.Angle = 0;
        viewport.Visibility = Visibility.Collapsed;
        viewport.Clip = null;
        projection.Visibility = Visibility.Collapsed;
        projection.Clip = null;
        face.Brush = null;
        panel.Geometry = null;
        shade.Opacity = 0;
        highlight.Opacity = 0;
        sheet.Opacity = 1;
        sheet.IsHitTestVisible = true;
    }
}
