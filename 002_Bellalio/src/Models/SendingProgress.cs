using System;

namespace Bellalio.Models;

/// <summary>
/// Representa o progresso de um job de envio em massa.
/// </summary>
public class SendingProgress
{
    /// <summary>
    /// Identificador do job atual.
    /// </summary>
    public string JobId { get; init; } = string.Empty;

    /// <summary>
    /// Total de contatos na fila.
    /// </summary>
    public int Total { get; init; }

    /// <summary>
    /// Quantidade enviada com sucesso.
    /// </summary>
    public int Sent { get; init; }

    /// <summary>
    /// Quantidade pendente de envio.
    /// </summary>
    public int Pending { get; init; }

    /// <summary>
    /// Quantidade com envio concluido e resultado ainda pendente de registro.
    /// </summary>
    public int PendingResults { get; init; }

    /// <summary>
    /// Quantidade que falhou.
    /// </summary>
    public int Failed { get; init; }

    /// <summary>
    /// Quantidade ignorada (duplicatas, inválidos, etc).
    /// </summary>
    public int Skipped { get; init; }

    /// <summary>
    /// Tempo decorrido desde o início do job.
    /// </summary>
    public TimeSpan Elapsed { get; init; }

    /// <summary>
    /// Tempo estimado para conclusão.
    /// </summary>
    public TimeSpan? EstimatedRemaining { get; init; }

    /// <summary>
    /// Velocidade atual de envio em mensagens por minuto.
    /// </summary>
    public double SpeedPerMinute { get; init; }

    /// <summary>
    /// Estado atual do sender.
    /// </summary>
    public SendingState CurrentState { get; init; }

    /// <summary>
    /// Nome exibido do contato atualmente em processamento.
    /// </summary>
    public string? CurrentContactName { get; init; }
}
