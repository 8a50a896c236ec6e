namespace Bellalio.Models;

/// <summary>
/// Uma execução de campanha registrada no histórico da assinatura.
/// </summary>
public class CampaignExecutionRecord
{
    public int Id { get; set; }
    public int ContaId { get; set; }
    public int AssinaturaId { get; set; }
    public string CampaignId { get; set; } = string.Empty;
    public string CampaignName { get; set; } = string.Empty;
    public DateTime ExecutedAt { get; set; }
    public int Total { get; set; }
    public int Sent { get; set; }
    public int Failed { get; set; }
}
