/*
 * Multi-binding converter that yields true only when exactly two values arrive, neither is
 * DependencyProperty.UnsetValue, and they compare equal; converting back leaves every bound source
 * unchanged.
 */
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace LorlaVel.Desktop.Views;

public sealed class FilterSelectionConverter : IMultiValueConverter
{
    public object Convert(
        object[] values,
        System.Type targetType,
        object parameter,
        CultureInfo culture
    ) => values.Length == 2 && values.All(value => !ReferenceEquals(value, DependencyProperty.UnsetValue)) &&
        Equals(values[0], values[1]);

    public object[] ConvertBack(
        object value,
        System.Type[] targetTypes,
        object parameter,
        CultureInfo culture
    ) => targetTypes.Select(_ => Binding.DoNothing).ToArray();
}
