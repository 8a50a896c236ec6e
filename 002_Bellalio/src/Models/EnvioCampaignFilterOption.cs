namespace Bellalio.Models;

/// <summary>
/// Opção de filtro por campanha para a aba de Envios.
/// </summary>
public class EnvioCampaignFilterOption
{
    /// <summary>
    /// A null id is allowed, so an option can carry no campaign.
    /// </summary>
    public int? CampaignId { get; set; }
    public string CampaignName { get; set; } = string.Empty;
}
