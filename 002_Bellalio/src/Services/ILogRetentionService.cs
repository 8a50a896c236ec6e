namespace Bellalio.Services;

/// <summary>
/// Interface para limpeza automática de logs com retenção configurável.
/// A política é definida pelo usuário em Configurações (padrão: 7 dias).
/// </summary>
public interface ILogRetentionService
{
    /// <summary>
    /// Executa a limpeza de arquivos de log mais antigos que a retenção configurada.
    /// Não interrompe o fluxo do aplicativo em caso de erro — apenas registra warning.
    /// </summary>
    /// <param name="retentionDays">Número de dias para manter logs (mínimo: 1).</param>
    Task CleanupOldLogsAsync(int retentionDays, CancellationToken ct = default);

    /// <summary>
    /// Executa limpeza usando a configuração atual da conta logada.
    /// Se não houver conta, usa o padrão de 7 dias.
    /// </summary>
    Task CleanupOldLogsForCurrentAccountAsync(CancellationToken ct = default);
}
