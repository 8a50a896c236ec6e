using System;
using Bellalio.Helpers;

namespace Bellalio.Models;

/// <summary>
/// Dados da assinatura vinculada, com plano e status.
/// </summary>
public class SubscriptionData
{
    /// <summary>
    /// IsRenewable treats plan id 1 as the demonstration plan. An ATIVO status on this plan still
    /// requires renewal.
    /// </summary>
    private const int DemonstracaoPlanoId = 1;

    public int AssinaturaId { get; set; }
    public int PlanoId { get; set; }
    public string? Nome { get; set; }
    public string PlanoNome { get; set; } = string.Empty;
    public string? PlanoDescricao { get; set; }
    public decimal? PlanoValor { get; set; }
    public int AssinaturaStatusId { get; set; }
    /// <summary>
    /// IsRenewable compares this after trimming and ignoring case against "SUSPENSO" and "ATIVO". A
    /// null status matches neither.
    /// </summary>
    public string? StatusNome { get; set; }
    public string? StatusDescricao { get; set; }
    /// <summary>
    /// Only the date part is compared with today's UTC date, so renewal is required from the day
    /// after it. A null value never triggers renewal by itself.
    /// </summary>
    public DateTime? DataVencimento { get; set; }
    public string? ComputerIdentifier { get; set; }
    public string? ComputerName { get; set; }

    /// <summary>
    /// Indica se a assinatura possui pagamento em aberto pendente de confirmação.
    /// </summary>
    public bool HasOpenPayment { get; set; }

    /// <summary>
    /// Plano do pagamento em aberto, quando existir.
    /// </summary>
    public int? OpenPaymentPlanoId { get; set; }

    /// <summary>
    /// Nome de exibição amigável do plano.
    /// </summary>
    public string NomeExibicao =>
        SubscriptionNameHelper.FormatDisplayName(PlanoNome, Nome);

    /// <summary>
    /// Indica se o cliente precisa renovar para continuar usando o software.
    /// </summary>
    public bool IsRenewable =>
        string.Equals(StatusNome?.Trim(), "SUSPENSO", StringComparison.OrdinalIgnoreCase)
        || (DataVencimento.HasValue && DataVencimento.Value.Date < DateTime.UtcNow.Date)
        || (PlanoId == DemonstracaoPlanoId && string.Equals(StatusNome?.Trim(), "ATIVO", StringComparison.OrdinalIgnoreCase));
}
