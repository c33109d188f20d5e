/*
 * Converts between bool and Visibility: true gives Visible, and anything else, including null,
 * gives Collapsed. Converting back gives true only for Visible; Instance is one shared, stateless
 * converter.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace EltaZa.Windows.Converters;

public sealed class BoolToVisConverter : IValueConverter
{
    public static readonly BoolToVisConverter Instance = new();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is true ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is Visibility.Visible;
    }
}
