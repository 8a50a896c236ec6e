using System;
using System.Collections.Generic;

namespace Bellalio.Models;

/// <summary>
/// Estado persistido para retomar um envio em massa sem repetir contatos já processados.
/// </summary>
public class SendingProgressState
{
    /// <summary>
    /// Identificador do job atual.
    /// </summary>
    public string JobId { get; set; } = string.Empty;

    /// <summary>
    /// Identificador da conta do assinante.
    /// </summary>
    public int? ContaId { get; set; }

    /// <summary>
    /// Identificador da assinatura do assinante.
    /// </summary>
    public int? AssinaturaId { get; set; }

    /// <summary>
    /// Computer identifier conectado à assinatura.
    /// </summary>
    public string? AssinaturaComputerId { get; set; }

    /// <summary>
    /// Próximo índice da fila a processar.
    /// </summary>
    public int NextIndex { get; set; }

    /// <summary>
    /// Total de mensagens enviadas com sucesso.
    /// </summary>
    public int Sent { get; set; }

    /// <summary>
    /// Total de falhas permanentes.
    /// </summary>
    public int Failed { get; set; }

    /// <summary>
    /// Total de contatos ignorados por deduplicação ou validação.
    /// </summary>
    public int Skipped { get; set; }

    /// <summary>
    /// Total ainda pendente no momento do snapshot.
    /// </summary>
    public int Pending { get; set; }

    /// <summary>
    /// Conjunto dos contatos já processados para evitar repetição em retomadas.
    /// </summary>
    public HashSet<string> ProcessedContactIds { get; set; } = new();

    /// <summary>
    /// Quando o estado foi escrito pela última vez.
    /// </summary>
    public DateTime LastUpdatedAt { get; set; }

    /// <summary>
    /// Estado resumido do processamento no momento do snapshot.
    /// </summary>
    public string ProcessingState { get; set; } = "Sending";

    /// <summary>
    /// Registros textuais da execução (para exibição histórica).
    /// </summary>
    public List<SendingRecord>? Records { get; set; }
}
