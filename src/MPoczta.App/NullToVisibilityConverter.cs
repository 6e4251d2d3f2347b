/*
 * Maps a binding value to Visibility: null collapses the element so it takes no layout space, and
 * any other value shows it; converting back is unsupported.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace MPoczta.App;

public sealed class NullToVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object parameter, CultureInfo culture)
        => value is null ? Visibility.Collapsed : Visibility.Visible;
    public object ConvertBack(object? value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
