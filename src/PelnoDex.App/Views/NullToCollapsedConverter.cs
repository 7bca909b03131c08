/*
 * Binding converter that collapses an element when its value is null or blank text and shows it
 * otherwise.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace PelnoDex.App.Views;

public class NullToCollapsedConverter : IValueConverter
{
    /// <summary>
    /// Shared instance, so bindings need no instance of their own.
    /// </summary>
    public static readonly NullToCollapsedConverter Instance = new();
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is null || value is string s && string.IsNullOrWhiteSpace(s) ? Visibility.Collapsed : Visibility.Visible;
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
