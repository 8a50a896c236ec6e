using Serilog;

namespace Bellalio.Services;

/// <summary>
/// Serviço de limpeza automática de logs antigos.
/// Remove arquivos de log de instâncias e do sistema que tenham sido
/// modificados há mais dias do que o período de retenção configurado.
///
/// A política de retenção é definida pelo usuário em Configurações (padrão: 7 dias).
/// O cleanup é executado em background de forma assíncrona, sem bloquear
/// a inicialização ou o uso normal do aplicativo.
/// </summary>
public class LogRetentionService : ILogRetentionService
{
    private readonly ISettingsService _settingsService;
    private readonly IAccountService _accountService;
    private readonly SemaphoreSlim _cleanupLock = new(1, 1);

    public LogRetentionService(ISettingsService settingsService, IAccountService accountService)
    {
        _settingsService = settingsService;
        _accountService = accountService;
    }

    /// <summary>
    /// Executa a limpeza de arquivos de log antigos com base na política do usuário.
    /// Usa SemaphoreSlim: se outra limpeza já está em andamento, pula silenciosamente.
    /// </summary>
    public async Task CleanupOldLogsAsync(int retentionDays, CancellationToken ct = default)
    {
        // Values below 1 fall back to the default, because a cutoff at or after now would delete
        // every log.
        if (retentionDays < 1) retentionDays = SettingsService.DefaultLogRetentionDays;

        // Zero timeout: a call made while another cleanup runs returns at once instead of waiting.
        if (!await _cleanupLock.WaitAsync(0, ct))
            return;

        try
        {
            // The token only stops the work from starting. Once running, the scan goes to the end.
            await Task.Run(() =>
            {
                try
                {
                    // Uses local time, matching FileInfo.LastWriteTime. Example: retention 7
                    // removes files last written more than seven days before the moment of the
                    // run.
                    var cutoff = DateTime.Now.AddDays(-retentionDays);
                    var logsRoot = @"C:\Bellalio\Logs";

                    if (!Directory.Exists(logsRoot))
                        return;

                    // Only bellalio-*.log in the root and instance-*.log one folder down are
                    // examined. Deeper folders are not searched.
                    CleanupLogFiles(logsRoot, "bellalio-*.log", cutoff);

                    foreach (var dir in Directory.GetDirectories(logsRoot))
                        CleanupLogFiles(dir, "instance-*.log", cutoff);

                    Log.Information("Limpeza de logs concluída: removidos arquivos anteriores a {Cutoff} (retenção: {Days} dias)",
                        cutoff.ToString("yyyy-MM-dd"), retentionDays);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Erro durante limpeza de logs antigos");
                }
            }, ct);
        }
        finally
        {
            _cleanupLock.Release();
        }
    }

    public async Task CleanupOldLogsForCurrentAccountAsync(CancellationToken ct = default)
    {
        var retentionDays = SettingsService.DefaultLogRetentionDays;
        if (_accountService.HasCurrentAccount && _accountService.CurrentAssinaturaId.HasValue)
        {
            try
            {
                // Any settings failure falls back to the default. A stored value below 1 is
                // replaced by the default in CleanupOldLogsAsync.
                retentionDays = await _settingsService.GetLogRetentionDaysAsync(
                    _accountService.CurrentAccountId,
                    _accountService.CurrentAssinaturaId.Value, ct);
            }
            catch { retentionDays = SettingsService.DefaultLogRetentionDays; }
        }

        await CleanupOldLogsAsync(retentionDays, ct);
    }

    private static void CleanupLogFiles(string folder, string pattern, DateTime cutoff)
    {
        try
        {
            var files = Directory.GetFiles(folder, pattern);
            foreach (var file in files)
            {
                try
                {
                    // Failures are handled per file, so one locked file does not stop the rest.
                    var fi = new FileInfo(file);
                    if (fi.LastWriteTime < cutoff)
                    {
                        fi.Delete();
                        Log.Information("Log antigo removido: {File}", file);
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Não foi possível remover log {File}", file);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Erro ao listar logs em {Folder}", folder);
        }
    }
}
