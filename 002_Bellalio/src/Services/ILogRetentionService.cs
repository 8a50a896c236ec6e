namespace Bellalio.Services;

/// <summary>
/// Interface para limpeza automática de logs com retenção configurável.
/// A política é definida pelo usuário em Configurações (padrão: 7 dias).
/// </summary>
/// <remarks>
/// Both methods delete by age in days. The account variant takes its day count from settings
/// instead of a parameter.
/// </remarks>
public interface ILogRetentionService
{
    /// <summary>
    /// Executa a limpeza de arquivos de log mais antigos que a retenção configurada.
    /// Não interrompe o fluxo do aplicativo em caso de erro — apenas registra warning.
    /// Remove logs mais antigos que o número de dias especificado.
    /// Varre recursivamente toda a árvore logs/.
    /// </summary>
    /// <param name="retentionDays">Número de dias para manter logs (mínimo: 1).</param>
    Task CleanupOldLogsAsync(int retentionDays, CancellationToken ct = default);

    /// <summary>
    /// Executa limpeza usando a configuração atual da conta logada.
    /// Se não houver conta, usa o padrão de 7 dias.
    /// Remove logs mais antigos que o número de dias configurado para a conta atual.
    /// Lê settings.conta_id e settings.assinatura_id e aplica a politica LogRetentionDays.
    /// </summary>
    Task CleanupOldLogsForCurrentAccountAsync(CancellationToken ct = default);
}
