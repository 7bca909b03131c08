/*
 * Converters that style message rows by sender. "tech" gets one background brush, and any other
 * value, null included, gets the other. A row is aligned right when its sender equals the
 * converter parameter, so the parameter names the sender shown on the right.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace PelnoDex.App.Views;

public class SenderToBrushConverter : IValueConverter
{
    public static readonly SenderToBrushConverter Instance = new();
    private static readonly Brush Tech = new SolidColorBrush(Color.FromRgb(0x24, 0x40, 0x6E)); // #24406E
    private static readonly Brush Client = new SolidColorBrush(Color.FromRgb(0x1B, 0x33, 0x57));

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => (value as string) == "tech" ? Tech : Client;
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}

public class SenderToAlignConverter : IValueConverter
{
    public static readonly SenderToAlignConverter Instance = new();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => (value as string) == (parameter as string) ? HorizontalAlignment.Right : HorizontalAlignment.Left;
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
