/*
 * Small non-interactive preview that draws a mock page of three divider lines and, on Play, shows
 * itself for one second while a FoldHinge opens the page with the chosen effect.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using LorlaVel.Core.Settings;

namespace LorlaVel.Desktop.Views;

public sealed class FrequentEffectPreview : Grid
{
    private readonly FoldHinge hinge;
    private readonly DispatcherTimer hideTimer = new() { Interval = TimeSpan.FromSeconds(1) };

    public FrequentEffectPreview()
    {
        Width = 72;
        Height = 44;
        IsHitTestVisible = false;
        Opacity = 0;
        StackPanel page = new() { Margin = new Thickness(9) };
        for (int index = 0; index < 3; index++)
        {
            Border line = new()
            {
                Height = 3,
                Margin = new Thickness(0, 0, 0, 5),
                CornerRadius = new CornerRadius(1),
            };
            line.SetResourceReference(Border.BackgroundProperty, "Divider");
            page.Children.Add(line);
        }
        Border sheet = new()
        {
            Child = page,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
        };
        sheet.SetResourceReference(Border.BackgroundProperty, "Surface");
        sheet.SetResourceReference(Border.BorderBrushProperty, "Divider");
        Viewport3D viewport = new() { IsHitTestVisible = false, Visibility = Visibility.Collapsed };
        Canvas projection = new() { Visibility = Visibility.Collapsed };
        Children.Add(sheet);
        Children.Add(viewport);
        Children.Add(projection);
        // The shade and highlight passed in are fresh borders outside the visual tree, so the
        // preview shows no shading.
        hinge = new(sheet, viewport, projection, new Border(), new Border());
        hideTimer.Tick += (_, _) => Stop();
        Unloaded += (_, _) => Stop();
    }

    internal void Play(string effect, bool reduceMotion)
    {
        hinge.Stop();
        hideTimer.Stop();
        // A hidden preview stays transparent and its timer is not started.
        if (!IsVisible)
            return;
        Opacity = 1;
        hideTimer.Start();
        // The preview still appears but does not animate when the effect is None, motion is
        // reduced, system animations are off, high contrast is on, or the render tier (high word
        // of Tier) is 0.
        if (!IsVisible || effect == FrequentEffects.None || reduceMotion ||
            !SystemParameters.ClientAreaAnimation || SystemParameters.HighContrast ||
            RenderCapability.Tier >> 16 == 0)
            return;
        // Forces layout so the sheet has an actual size before the hinge snapshots it.
        UpdateLayout();
        hinge.Open(() => { }, effect);
    }

    internal void Stop()
    {
        hinge.Stop();
        hideTimer.Stop();
        Opacity = 0;
    }
}
