/*
 * Converts a boolean binding to Visible or Collapsed and back; null, false or any non-bool
 * collapses the element, and only Visible converts back to true.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace BribeTo.App.Converters;

public sealed class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, string? language)
        => value is bool visible && visible ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object? value, Type targetType, object? parameter, string? language)
        => value is Visibility visibility && visibility == Visibility.Visible;
}
