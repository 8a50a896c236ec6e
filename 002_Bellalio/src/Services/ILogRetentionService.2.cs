namespace Bellalio.Services;

/// <summary>
/// Both methods delete by age in days. The account variant takes its day count from settings
/// instead of a parameter.
/// </summary>
public interface ILogRetentionService
{
    /// <summary>
    /// Remove logs mais antigos que o número de dias especificado.
    /// Varre recursivamente toda a árvore logs/.
    /// </summary>
    Task CleanupOldLogsAsync(int retentionDays, CancellationToken ct = default);

    /// <summary>
    /// Remove logs mais antigos que o número de dias configurado para a conta atual.
    /// Lê settings.conta_id e settings.assinatura_id e aplica a politica LogRetentionDays.
    /// </summary>
    Task CleanupOldLogsForCurrentAccountAsync(CancellationToken ct = default);
}
