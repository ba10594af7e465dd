/*
 * WPF converter that hides an element when the bound value is true; false, null or any non-bool
 * value shows it.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ValvoDex.Converters;

/// <summary>Returns Visible when the bound bool is false.</summary>
public class InverseBooleanToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is bool b && b ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Collapsed or Hidden maps back to true; Visible or any non-Visibility value gives false.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is Visibility v && v != Visibility.Visible;
}
