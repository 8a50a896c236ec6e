namespace Bellalio.Services;

/// <summary>
/// Argumentos do evento de progresso da fila de envio.
/// </summary>
public class SendingProgressEventArgs : EventArgs
{
    /// <summary>
    /// Defaults to a new instance, so readers get null only if an initializer sets it.
    /// </summary>
    public Models.SendingProgress Progress { get; init; } = new();
}

/// <summary>
/// Argumentos do evento de conclusão da fila de envio
/// (concluída, cancelada ou pausada).
/// </summary>
public class SendingCompletedEventArgs : EventArgs
{
    public string JobId { get; init; } = string.Empty;
    public int TotalSent { get; init; }
    public int TotalFailed { get; init; }
    public int TotalSkipped { get; init; }
    public int TotalPending { get; init; }
    /// <summary>
    /// When both flags are false, the queue ran to completion.
    /// </summary>
    public bool WasCancelled { get; init; }
    public bool WasPaused { get; init; }
    public TimeSpan Duration { get; init; }
}

/// <summary>
/// Argumentos do evento de erro geral em envio de mensagem (não por contato).
/// </summary>
public class SendingErrorEventArgs : EventArgs
{
    public string JobId { get; init; } = string.Empty;
    public string ErrorMessage { get; init; } = string.Empty;
    public bool IsFatal { get; init; }
}
