using System;
using System.Globalization;
using System.Windows.Data;

namespace Bellalio.Helpers;

/// <summary>
/// Converte um valor double de tamanho para a metade (0.5x).
/// </summary>
public class HalfSizeConverter : IValueConverter
{
    /// <summary>
    /// For example, 48.0 gives 24.0. NaN, infinities and non-double values such as a boxed int
    /// return NaN, which WPF treats as Auto for Width and Height.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is double size && !double.IsNaN(size) && !double.IsInfinity(size))
            return size * 0.5;

        return double.NaN;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
