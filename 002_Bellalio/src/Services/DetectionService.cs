/*
 * Finds installed server instances by scanning each subfolder of a fixed root folder, skipping the
 * log folder, folders missing required files and folders that fail authorization.
 * DetectInstancesAsync builds ServerInstance records whose status comes from the presence of
 * node_modules and a local TCP probe of the configured port. LoadInstalledConfigsAsync returns
 * only the configs, applies fewer checks and honours cancellation. Both run inside an action-log
 * timer that is marked complete, failed or cancelled before they return or rethrow.
 * GetInstanceByNameAsync reruns the full detection on every call.
 */
using Bellalio.Helpers;
using Bellalio.Models;
using Serilog;

namespace Bellalio.Services;

/// <summary>
/// Detecta instâncias de servidor Bellalio instaladas na máquina.
/// </summary>
public class DetectionService : IDetectionService
{
    private readonly IConfigRepository _configRepository;
    private readonly IInstanceAuthorizationService _authorizationService;
    private readonly IActionLogService _actionLog;

    public DetectionService(
        IConfigRepository configRepository,
        IInstanceAuthorizationService authorizationService,
        IActionLogService? actionLogService = null)
    {
        _configRepository = configRepository;
        _authorizationService = authorizationService;
        // With no logger injected, a fresh ActionLogService is used, so _actionLog is never null.
        _actionLog = actionLogService ?? new ActionLogService();
    }

    public async Task<List<ServerInstance>> DetectInstancesAsync()
    {
        // The timer is disposed at scope end, but success must be reported explicitly, which is
        // why Complete is also called on the early return.
        using var timer = _actionLog.BeginAction(nameof(DetectInstancesAsync), nameof(DetectionService));
        try
        {
            var instances = new List<ServerInstance>();
            var rootFolder = "C:\\Bellalio\\Instancias";

            if (!Directory.Exists(rootFolder))
            {
                Log.Information("Diretório raiz não existe");
                timer.Complete();
                return instances;
            }

            var dirs = Directory.GetDirectories(rootFolder);
            foreach (var dir in dirs)
            {
                if (Path.GetFileName(dir) == "app-logs")
                    continue;

                var hasConfig = _configRepository.ConfigExists(dir);
                var hasPackage = File.Exists(Path.Combine(dir, "package.json"));
                var hasReadyState = File.Exists(RuntimePaths.GetReadyStatePath(dir));

                // All three markers must exist: the config, package.json and the ready-state file.
                // Checking them first means authorization is only attempted for complete folders.
                if (!hasConfig || !hasPackage || !hasReadyState)
                {
                    Log.Debug("Pasta ignorada (sem config/package/pronta)");
                    continue;
                }

                // The instance Id is taken from the authorization result, not from the config.
                var auth = await _authorizationService.AuthorizeAsync(dir);
                if (!auth.IsAuthorized)
                {
                    Log.Debug("Instância ignorada (não autorizada)");
                    continue;
                }

                var hasNodeModules = Directory.Exists(Path.Combine(dir, "node_modules"));
                var config = await _configRepository.LoadAsync(dir);
                if (config == null)
                    continue;

                var status = !hasNodeModules
                    ? ServerStatus.Error
                    : (await IsPortInUseAsync(config.Port) ? ServerStatus.Online : ServerStatus.Stopped);

                var instance = new ServerInstance
                {
                    Id = auth.InstanceId,
                    Name = config.Name,
                    FolderPath = dir,
                    Port = config.Port,
                    Status = status,
                };

                instances.Add(instance);
                Log.Information("Instância detectada: {Name} na porta {Port} ({Status})", instance.Name, instance.Port, instance.Status);
            }

            timer.Complete();
            return instances;
        }
        catch (Exception ex)
        {
            timer.Fail(ex);
            throw;
        }
    }

    public async Task<List<ServerConfig>> LoadInstalledConfigsAsync(CancellationToken cancellationToken = default)
    {
        using var timer = _actionLog.BeginAction(nameof(LoadInstalledConfigsAsync), nameof(DetectionService));
        try
        {
            var configs = new List<ServerConfig>();
            var rootFolder = "C:\\Bellalio\\Instancias";

            if (!Directory.Exists(rootFolder))
            {
                timer.Complete();
                return configs;
            }

            foreach (var dir in Directory.GetDirectories(rootFolder))
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (Path.GetFileName(dir) == "app-logs")
                    continue;

                // Only the config is required here. Folders without package.json or the
                // ready-state file can still yield a config, even though DetectInstancesAsync
                // would skip them.
                if (!_configRepository.ConfigExists(dir))
                    continue;

                var auth = await _authorizationService.AuthorizeAsync(dir, ct: cancellationToken);
                if (!auth.IsAuthorized)
                    continue;

                var config = await _configRepository.LoadAsync(dir);
                if (config != null)
                    configs.Add(config);
            }

            timer.Complete();
            return configs;
        }
        catch (OperationCanceledException)
        {
            // This catch comes before the general one, so cancellation is recorded as cancelled
            // rather than as a failure.
            timer.Cancel();
            throw;
        }
        catch (Exception ex)
        {
            timer.Fail(ex);
            throw;
        }
    }

    public async Task<bool> IsPortInUseAsync(int port)
    {
        try
        {
            using var client = new System.Net.Sockets.TcpClient();
            var connectTask = client.ConnectAsync("127.0.0.1", port);
            var timeoutTask = Task.Delay(500);

            // WhenAny does not throw when the connect faults. A refused connection therefore falls
            // through to Connected being false, and so does a timeout after 500 ms.
            if (await Task.WhenAny(connectTask, timeoutTask) == connectTask && client.Connected)
            {
                return true;
            }
            return false;
        }
        catch (Exception)
        {
            // Any socket error is reported as the port not being in use.
            return false;
        }
    }

    public async Task<ServerInstance?> GetInstanceByNameAsync(string name)
    {
        var instances = await DetectInstancesAsync();
        // The name match ignores case. If two instances share a name, the first in directory order
        // wins, and null is returned when nothing matches.
        return instances.FirstOrDefault(i => i.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }
}
