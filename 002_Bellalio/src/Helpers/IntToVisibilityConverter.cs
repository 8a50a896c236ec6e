/*
 * Shows an element only when the bound integer equals the integer written in the converter
 * parameter, and hides it otherwise; conversion runs one way only.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Bellalio.Helpers;

/// <summary>
/// Converte um inteiro para Visibility: Visible se value == int(parameter), Collapsed caso contrário.
/// </summary>
public class IntToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A non-int value, a non-string parameter, or a parameter that int.TryParse rejects (such
        // as "abc") all yield Collapsed.
        if (value is int intValue && parameter is string paramStr && int.TryParse(paramStr, out var expected))
        {
            return intValue == expected ? Visibility.Visible : Visibility.Collapsed;
        }
        return Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
