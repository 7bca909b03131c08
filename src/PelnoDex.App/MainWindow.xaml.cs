/*
 * Provides a reusable converter that turns bound booleans into element visibility, alongside the
 * main window, whose constructor only loads its markup.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace PelnoDex.App.Views
{
    /// <summary>
    /// bool -> Visibility.
    /// </summary>
    public class BoolToVisibilityConverter : IValueConverter
    {
        public static readonly BoolToVisibilityConverter Instance = new();

        /// <summary>
        /// Only a boxed true shows the element; false, null or any non-bool collapses it, so it
        /// takes no layout space.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => (value is true) ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Only Visible maps back to true; Hidden and Collapsed both give false.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => value is Visibility v && v == Visibility.Visible;
    }
}

namespace PelnoDex.App
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
