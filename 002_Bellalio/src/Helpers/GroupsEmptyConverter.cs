using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Bellalio.Helpers;

/// <summary>
/// Converte um inteiro (count) para Visibility: Visible se count == 0, Collapsed caso contrário.
/// </summary>
public class GroupsEmptyConverter : IValueConverter
{
    /// <summary>
    /// Only a boxed int equal to 0 shows the panel. Null, negative counts and other numeric types
    /// such as long or double all collapse it.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is int count && count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
