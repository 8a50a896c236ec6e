namespace Bellalio.Services;

public interface ISettingsService
{
    /// <summary>
    /// Retention days are read and saved per account and subscription pair, the same pair
    /// EnsureDefaultConfigAsync seeds with 30.
    /// </summary>
    Task<int> GetLogRetentionDaysAsync(int contaId, int assinaturaId, CancellationToken ct = default);
    Task SaveLogRetentionDaysAsync(int contaId, int assinaturaId, int days, CancellationToken ct = default);

    /// <summary>
    /// Insere os 5 settings de configuracao da conta caso ainda nao existam. Usa INSERT IGNORE
    /// com os defaults do seed (retencao_dias_logs=30, tempo_liberacao_pix_segundos=180,
    /// proxima_versao={sentinela}, grupo_padrao=Sem grupo, lista_padrao=Sem lista) para que esses
    /// valores aparecam reais na tela de configuracoes e nao so via fallback. Nao sobrescreve valor
    /// existente — chamada seguida de LoadAsync e como no seed. Falha propaga.
    /// </summary>
    Task EnsureDefaultConfigAsync(int contaId, int assinaturaId, CancellationToken ct = default);
}
