using System.Windows;
using System.Windows.Media;

namespace Bellalio.Helpers;

/// <summary>
/// Helper centralizado para resolver recursos de tema definidos em
/// Colors.xaml/Styles.xaml (DynamicResource aplicados em código).
/// </summary>
internal static class ThemeResourceHelper
{
    /// <summary>
    /// Retorna o pincel associado à chave especificada em Application.Current.Resources,
    /// usando fallback caso a chave não esteja definida no contexto atual.
    /// </summary>
    /// <param name="key">Chave do recurso definida em Colors.xaml/Styles.xaml.</param>
    /// <param name="fallbackColor">String de cor no formato `#RRGGBB` usada quando a chave não está disponível.</param>
    /// <returns>Instância de Brush resolvida da chave ou do fallback.</returns>
    public static Brush FindBrush(string key, string fallbackColor)
    {
        // Falls back when there is no Application, the key is missing, or the resource is not a
        // Brush. An unparseable fallback string throws rather than returning null.
        return Application.Current?.TryFindResource(key) as Brush
               ?? (Brush)new BrushConverter().ConvertFromString(fallbackColor)!;
    }

    /// <summary>
    /// Converte uma cor hexadecimal (`#RRGGBB`) em um SolidColorBrush pronto para uso na UI.
    /// </summary>
    /// <param name="hex">String hexadecimal da cor.</param>
    /// <returns>Instância de SolidColorBrush com a cor convertida.</returns>
    public static SolidColorBrush SolidFromHex(string hex)
    {
        // The cast assumes a color string. Every call creates a new brush.
        return (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
    }
}
