/*
 * Maps true to Collapsed and any other value (false, null, non-bool) to Visible. ConvertBack
 * returns true for every value except Visible.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace PelnoDex.App.Views;

/// <summary>
/// Converte um booleano invertido em Visibility (true → Collapsed) e vice-versa.
/// </summary>
public class InverseBoolToVisibilityConverter : IValueConverter
{
    public static readonly InverseBoolToVisibilityConverter Instance = new();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is true ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => !(value is Visibility v && v == Visibility.Visible);
}
