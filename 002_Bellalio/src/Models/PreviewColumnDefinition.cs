namespace Bellalio.Models;

/// <summary>
/// Coluna da grade de pré-visualização da importação.
/// </summary>
public class PreviewColumnDefinition
{
    public string Header { get; set; } = string.Empty;
    public string BindingPath { get; set; } = string.Empty;
    public double Width { get; set; }
    public double MinWidth { get; set; }
    public bool IsStar { get; set; }
}
