/*
 * Carries PIX charge data as plain settable properties with empty-string defaults and no behaviour
 * of its own.
 */
namespace Bellalio.Services;

/// <summary>
/// Dados de cobrança PIX.
/// </summary>
public class PixChargeData
{
    public string InvoiceId { get; set; } = string.Empty;
    public string PixEmv { get; set; } = string.Empty;
    public DateTime? VencimentoCobranca { get; set; }
    public bool Reutilizada { get; set; }
    public decimal Valor { get; set; }
}
