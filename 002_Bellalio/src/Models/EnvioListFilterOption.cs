namespace Bellalio.Models;

/// <summary>
/// Opção de filtro por nome/segmento de lista para a aba de Envios.
/// </summary>
public class EnvioListFilterOption
{
    /// <summary>
    /// A null id is allowed, so an option can carry no list.
    /// </summary>
    public int? ListaNomeId { get; set; }
    public string DisplayName { get; set; } = string.Empty;
}
