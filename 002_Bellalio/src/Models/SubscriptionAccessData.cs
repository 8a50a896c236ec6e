/*
 * Carries one subscriber's account, subscription, status, machine identifier and due date;
 * NomeExibicao derives the display name from Plano and Nome through SubscriptionNameHelper on each
 * read.
 */
using System;
using Bellalio.Helpers;

namespace Bellalio.Models;

/// <summary>
/// Dados de acesso do assinante.
/// </summary>
public class SubscriptionAccessData
{
    public int ContaId { get; set; }
    public int AssinaturaId { get; set; }
    public string? Nome { get; set; }
    public string? Plano { get; set; }
    public int AssinaturaStatusId { get; set; }
    public string? AssStatus { get; set; }
    public string? ComputerIdentifier { get; set; }
    public DateTime? DataVencimento { get; set; }

    public string NomeExibicao =>
        SubscriptionNameHelper.FormatDisplayName(Plano, Nome);
}
