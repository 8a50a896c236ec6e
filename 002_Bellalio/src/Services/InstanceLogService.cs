using Serilog;

namespace Bellalio.Services;

/// <summary>
/// Implementação de configuração de log estruturado por instância.
/// Responsável por rotear logs de cada instância para seu próprio arquivo,
/// mantendo isolamento e rastreabilidade por diretório de instância.
///
/// GetRecentLogs usa leitura de cauda via FileStream direto, evitando carregar
/// o arquivo de log inteiro (logs longos podem ter MBs).
/// </summary>
public class InstanceLogService : IInstanceLogService
{
    private readonly IActionLogService _actionLog;

    public InstanceLogService(IActionLogService? actionLogService = null)
    {
        // When no action log is supplied, a local ActionLogService is created, so the timer calls
        // below always have a target.
        _actionLog = actionLogService ?? new ActionLogService();
    }
    /// <summary>
    /// Loggers Serilog isolados por instância.
    /// Chave = Name, Valor = logger dedicado.
    /// </summary>
    private readonly Dictionary<string, ILogger> _loggers = new();

    /// <summary>
    /// Obtém o caminho da pasta de logs de uma instância.
    /// Exemplo: C:/Bellalio/Logs/{instanceName}/
    /// </summary>
    public string GetLogFolderPath(string instanceName)
    {
        // The root is fixed. LogRetentionService scans the same folder, so the two paths must
        // change together.
        return Path.Combine(@"C:\Bellalio\Logs", instanceName);
    }

    /// <summary>
    /// Configura um logger dedicado para uma instância específica.
    /// Cada instância grava em sua própria pasta de logs:
    /// C:/Bellalio/Logs/{Name}/instance-{Date}.log
    /// Isso garante isolamento total entre instâncias.
    /// </summary>
    public void ConfigureInstanceLogger(string instanceName)
    {
        using var timer = _actionLog.BeginAction("ConfigureInstanceLogger", "InstanceLogService", instanceName);
        try
        {
            // An instance that is already configured is left as is. Repeated calls keep one logger
            // and one file handle per name.
            if (_loggers.ContainsKey(instanceName))
            {
                timer.Complete();
                return;
            }

            var logFolder = GetLogFolderPath(instanceName);
            Directory.CreateDirectory(logFolder);

            // With daily rolling, Serilog inserts the day before the extension. The files then
            // match the instance-*.log pattern read back below and sort by name in date order.
            var logPath = Path.Combine(logFolder, "instance-.log");

            // Information is the minimum level, so Debug entries sent through LogInstance are
            // dropped. At most 30 files are kept, each capped at 1 GB.
            var logger = new LoggerConfiguration()
                .MinimumLevel.Information()
                .WriteTo.File(
                    logPath,
                    rollingInterval: RollingInterval.Day,
                    fileSizeLimitBytes: 1073741824L, // 1 GB por arquivo
                    retainedFileCountLimit: 30,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:lj}{NewLine}{Exception}"
                )
                .CreateLogger();

            _loggers[instanceName] = logger;

            Log.Information("Logger configurado para instância {Name}", instanceName);
            timer.Complete();
        }
        catch (Exception ex)
        {
            timer.Fail(ex);
            throw;
        }
    }

    /// <summary>
    /// Grava uma mensagem de log estruturado para uma instância específica.
    /// Define qual arquivo será escrito pelo logger isolado configurado por instância.
    /// </summary>
    public void LogInstance(string instanceName, string level, string message)
    {
        // Logging to an unknown instance configures its logger on first use.
        if (!_loggers.TryGetValue(instanceName, out var logger))
        {
            ConfigureInstanceLogger(instanceName);
            logger = _loggers[instanceName];
        }

        // Level names match case-insensitively. Any other value is written as Information.
        switch (level.ToLowerInvariant())
        {
            case "info":
                logger.Information(message);
                break;
            case "warning":
                logger.Warning(message);
                break;
            case "error":
                logger.Error(message);
                break;
            case "debug":
                logger.Debug(message);
                break;
            default:
                logger.Information(message);
                break;
        }
    }

    /// <summary>
    /// Obtém as últimas linhas de log de uma instância a partir do diretório padrão.
    /// Usa leitura de cauda via FileStream: lê blocos de 8 KB a partir do final,
    /// evitando ler o arquivo inteiro, que pode ter megabytes em logs longos.
    /// </summary>
    public string[] GetRecentLogs(string instanceName, int lines = 100)
    {
        var logFolder = GetLogFolderPath(instanceName);
        return GetRecentLogsFromFolder(logFolder, lines);
    }

    /// <summary>
    /// Obtém os últimos logs a partir de um diretório de logs específico.
    /// Implementa leitura de cauda (tail) sem carregar o arquivo inteiro:
    /// 1. Enumera arquivos instance-*.log ordenados por nome decrescente.
    /// 2. Abre o arquivo mais recente e lê em blocos de 8 KB do final.
    /// 3. Acumula linhas até atingir o número desejado ou chegar ao início.
    /// </summary>
    public string[] GetRecentLogsFromFolder(string logFolder, int lines = 100)
    {
        try
        {
            if (!Directory.Exists(logFolder))
                return [];

            // A zero or negative line count returns an empty result without opening any file.
            if (lines <= 0)
                return [];

            // Descending name order puts the newest day first. Older files are read only while
            // fewer lines than requested have been collected.
            var instanceLogs = Directory
                .GetFiles(logFolder, "instance-*.log")
                .OrderByDescending(f => f)
                .ToArray();

            if (instanceLogs.Length == 0)
                return [];

            // Pré-aloca a lista com a capacidade esperada para evitar realocações
            var recent = new List<string>(lines);

            foreach (var file in instanceLogs)
            {
                try
                {
                    // Only the lines still missing are requested. A file that cannot be read is
                    // logged and skipped, so older files can still fill the result.
                    ReadTailLines(file, lines - recent.Count, recent);
                }
                catch (Exception ex)
                {
                    Serilog.Log.Warning(ex, "Erro ao ler arquivo de log");
                }

                if (recent.Count >= lines)
                    break;
            }

            // Older lines sit at the front, so trimming from index 0 keeps the newest ones.
            if (recent.Count > lines)
                recent.RemoveRange(0, recent.Count - lines);

            return recent.ToArray();
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Erro ao ler logs da instância");
            return [];
        }
    }

    /// <summary>
    /// Lê as últimas <paramref name="maxLines"/> linhas de um arquivo de log
    /// usando leitura de cauda via FileStream.
    /// Estratégia: lê blocos de 8 KB a partir do fim do arquivo até contar
    /// linhas suficientes ou chegar ao início, e então separa as linhas.
    /// O resultado é anexado à lista <paramref name="destination"/> na ordem correta.
    /// </summary>
    private static void ReadTailLines(string file, int maxLines, List<string> destination)
    {
        if (maxLines <= 0)
            return;

        // ReadWrite sharing lets the file be read while the Serilog sink still holds it open for
        // writing.
        using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 4096, FileOptions.RandomAccess);

        const int bufferSize = 8192;
        var buffer = new byte[bufferSize];
        // Acumula os bytes do arquivo na ordem correta, seeking de trás para frente
        var chunks = new System.Text.StringBuilder();
        var remaining = fs.Length;
        var lineCount = 0;

        // Reading stops once more than maxLines newlines are counted. That guarantees maxLines
        // complete lines after the first, possibly partial, one. Example: a 20,000-byte file is
        // read as bytes 11,808–20,000, then 3,616–11,808, then 0–3,616.
        while (remaining > 0 && lineCount <= maxLines)
        {
            var readSize = (int)Math.Min(bufferSize, remaining);
            remaining -= readSize;
            fs.Seek(remaining, SeekOrigin.Begin);
            var read = fs.Read(buffer, 0, readSize);
            if (read <= 0)
                break;

            // Conta newlines neste bloco
            for (var i = 0; i < read; i++)
                if (buffer[i] == '\n')
                    lineCount++;

            // Insere no início do StringBuilder para manter ordem cronológica
            chunks.Insert(0, System.Text.Encoding.UTF8.GetString(buffer, 0, read));
        }

        // chunks agora contém todo o conteúdo lido na ordem correta (do início para o fim)
        // Divide em linhas, pega as últimas maxLines e inverte para ordem cronológica
        var content = chunks.ToString();
        // An empty file adds nothing.
        if (content.Length == 0)
            return;

        var allLines = content.Split('\n');
        var tail = new List<string>(maxLines);
        // Walks back from the end. Blank entries, including the one after a trailing newline, are
        // skipped and do not count toward maxLines.
        for (var i = allLines.Length - 1; i >= 0 && tail.Count < maxLines; i--)
        {
            // CRLF endings leave a trailing carriage return after the split on newline.
            var trimmed = allLines[i].TrimEnd('\r');
            if (trimmed.Length > 0)
                tail.Add(trimmed);
        }
        tail.Reverse(); // volta para ordem cronológica

        // Files are visited newest first, so each older file's lines go in front of those already
        // collected.
        destination.InsertRange(0, tail);
    }

    /// <summary>
    /// Remove o logger de uma instância específica
    /// </summary>
    public void RemoveLogger(string instanceName)
    {
        // The entry is removed before disposal, so a later LogInstance for this name builds a
        // fresh logger. A disposal failure is logged, not thrown.
        if (_loggers.Remove(instanceName, out var logger))
        {
            try
            {
                (logger as IDisposable)?.Dispose();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Falha ao descartar logger da instância {Name}", instanceName);
            }
        }
    }
}
