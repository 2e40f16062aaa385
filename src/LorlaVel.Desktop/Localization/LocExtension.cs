/*
 * Lets XAML look up a localized string by key when the markup loads.
 */
using System;
using System.Windows.Markup;

namespace LorlaVel.Desktop.Localization;

public sealed class LocExtension(string key) : MarkupExtension
{
    public override object ProvideValue(IServiceProvider serviceProvider) => UiText.Get(key);
}
