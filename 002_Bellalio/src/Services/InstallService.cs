/*
 * Installs and reconnects Node-based server instances that live under a fixed root folder, and
 * picks free ports for them. For a new install, InstallAsync first authorizes and validates. It
 * then builds the instance in a ".staging" sibling folder: template files, config, identity,
 * bundled node_modules and a ready marker. Next it renames that folder into place, opens the
 * firewall port, starts Node and probes it over loopback HTTP and WebSocket. Last it registers the
 * running process and saves runtime state. Any failure rolls back whatever was created.
 * ReconcileInstalledInstanceAsync adopts an existing folder only if its ready marker exists and
 * its stored identity belongs to the currently authorized account and subscription.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using Bellalio.Helpers;
using Bellalio.Models;
using Serilog;

namespace Bellalio.Services;

public class InstallService : IInstallService
{
    /// <summary>
    /// Root that holds one subfolder per instance, named after the instance. Port scanning, folder
    /// availability checks and install targets all derive from it.
    /// </summary>
    private const string InstancesRoot = "C:\\Bellalio\\Instancias";

    private readonly IConfigRepository _configRepository;
    private readonly IFirewallService _firewallService;
    private readonly IProcessRunner _processRunner;
    private readonly IDetectionService _detectionService;
    private readonly IInstallationValidator _installationValidator;
    private readonly INodeDetectionService _nodeDetectionService;
    private readonly INodeRunner _nodeRunner;
    private readonly IRuntimeStateStore _runtimeStateStore;
    private readonly IInstanceIdentityStore _identityStore;
    private readonly IManagedProcessStore _managedProcessStore;
    private readonly IInstanceAuthorizationService _authorizationService;

    public InstallService(
        IConfigRepository configRepository,
        IFirewallService firewallService,
        IProcessRunner processRunner,
        IDetectionService detectionService,
        IInstallationValidator installationValidator,
        INodeDetectionService nodeDetectionService,
        INodeRunner nodeRunner,
        IRuntimeStateStore runtimeStateStore,
        IInstanceIdentityStore identityStore,
        IManagedProcessStore managedProcessStore,
        IInstanceAuthorizationService authorizationService)
    {
        _configRepository = configRepository;
        _firewallService = firewallService;
        _processRunner = processRunner;
        _detectionService = detectionService;
        _installationValidator = installationValidator;
        _nodeDetectionService = nodeDetectionService;
        _nodeRunner = nodeRunner;
        _runtimeStateStore = runtimeStateStore;
        _identityStore = identityStore;
        _managedProcessStore = managedProcessStore;
        _authorizationService = authorizationService;
    }

    /// <summary>
    /// Returns the lowest port in the configured range that is neither set in an instance
    /// config.json nor held by an active TCP listener. For example, with a range of 3000–3002, 3000
    /// in a config and 3001 listening, the result is 3002. The port is only chosen here, not
    /// reserved.
    /// </summary>
    public int FindAvailablePort()
    {
        var usedPorts = CollectAssignedConfiguredPorts();

        // If listener enumeration fails, the method still answers using the config-derived ports
        // alone, rather than failing the whole lookup.
        try
        {
            var activeListeners = System.Net.NetworkInformation.IPGlobalProperties
                .GetIPGlobalProperties()
                .GetActiveTcpListeners();

            foreach (var port in activeListeners.Select(ep => ep.Port))
            {
                // Only in-range listeners are added, which keeps the set small; out-of-range ports
                // could never be returned anyway.
                if (port >= AppConstants.PortRangeStart && port <= AppConstants.PortRangeEnd)
                {
                    usedPorts.Add(port);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Não foi possível consultar listeners TCP ativos. Considerando apenas portas configuradas.");
        }

        for (int port = AppConstants.PortRangeStart; port <= AppConstants.PortRangeEnd; port++)
        {
            if (!usedPorts.Contains(port))
            {
                return port;
            }
        }

        // Reached only when every port from start to end inclusive is in the set.
        throw new InvalidOperationException("Nenhuma porta disponível no range configurado.");
    }

    /// <summary>
    /// Availability here means only that no directory with this name exists under the root yet. The
    /// name is combined with the root as given.
    /// </summary>
    public bool IsFolderAvailable(string name)
    {
        var folderPath = Path.Combine(InstancesRoot, name);
        return !Directory.Exists(folderPath);
    }

    /// <summary>
    /// Collects the ports named in every config.json found at any depth below the root. A missing
    /// root yields an empty set.
    /// </summary>
    private static HashSet<int> CollectAssignedConfiguredPorts()
    {
        var usedPorts = new HashSet<int>();
        if (!Directory.Exists(InstancesRoot))
        {
            return usedPorts;
        }

        var configFiles = Directory.GetFiles(InstancesRoot, "config.json", SearchOption.AllDirectories);
        var jsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        foreach (var configPath in configFiles)
        {
            try
            {
                var json = File.ReadAllText(configPath);
                // Case-insensitive matching lets both "port" and "Port" in the JSON fill
                // ServerConfig.Port.
                var config = JsonSerializer.Deserialize<ServerConfig>(json, jsonOptions);

                // A null config or a missing port becomes 0, which falls outside the range check
                // below and is ignored.
                var port = config?.Port ?? 0;

                if (port >= AppConstants.PortRangeStart && port <= AppConstants.PortRangeEnd)
                {
                    usedPorts.Add(port);
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Não foi possível ler config para cálculo da próxima porta");
            }
        }

        return usedPorts;
    }

    /// <summary>
    /// Adopts an already-built instance folder as a stopped instance. The checks run in this order:
    /// config present, config loadable, ready marker present, session authorized, identity loadable
    /// with the session's access key, owner match. Each check throws InvalidOperationException
    /// before anything is written.
    /// </summary>
    public async Task<ServerInstance> ReconcileInstalledInstanceAsync(
        string instanceFolder,
        CancellationToken cancellationToken = default)
    {
        if (!_configRepository.ConfigExists(instanceFolder))
        {
            throw new InvalidOperationException("Configuração da instância não encontrada.");
        }

        var config = await _configRepository.LoadAsync(instanceFolder)
            ?? throw new InvalidOperationException("Não foi possível carregar a configuração da instância.");

        var readyStatePath = RuntimePaths.GetReadyStatePath(instanceFolder);
        // The ready marker is written by WriteReadyState only after a staging build passes
        // validation. Its absence means the folder never completed an install.
        if (!File.Exists(readyStatePath))
        {
            throw new InvalidOperationException("A instância não possui um estado de instalação válido.");
        }

        var installAuth = await _authorizationService.AuthorizeForInstallAsync(cancellationToken);
        if (installAuth is null)
        {
            throw new InvalidOperationException("Sessão não autorizada.");
        }

        var identity = await _identityStore.LoadIdentityAsync(
            instanceFolder,
            installAuth.AccessKey,
            cancellationToken);

        if (identity is null)
        {
            throw new InvalidOperationException("Identidade protegida inválida ou inacessível.");
        }

        // Both the account and the subscription must match the current authorization. A folder
        // created under another account is refused even if its identity loads.
        if (identity.ContaId != installAuth.ContaId || identity.AssinaturaId != installAuth.AssinaturaId)
        {
            throw new InvalidOperationException("A instância pertence a outra conta/assinatura.");
        }

        // Rewrites the saved identity and forces config.json's name and port back to the
        // identity's values, so the config cannot drift from the identity.
        await WriteIdentityToTemplateAsync(instanceFolder, identity, cancellationToken);

        // Any leftover runtime state, such as a previous process id, is cleared because the
        // returned instance is reported as Stopped with no process.
        await _runtimeStateStore.ClearStateAsync(instanceFolder, cancellationToken);

        return new ServerInstance
        {
            Id = identity.InstanceId,
            Name = identity.Name,
            FolderPath = instanceFolder,
            Port = identity.Port,
            Status = ServerStatus.Stopped,
            CreatedAt = identity.CreatedAtUtc.ToLocalTime()
        };
    }

    /// <summary>
    /// Performs a full install and returns a running instance. Three flags drive the rollback:
    /// stagingCreated, folderPromoted and managedProcess. They record how far the steps got, so the
    /// catch block only undoes what actually exists.
    /// </summary>
    public async Task<ServerInstance> InstallAsync(
        ServerConfig config,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var instanceFolder = Path.Combine(InstancesRoot, config.Name);
        var stagingFolder = instanceFolder + ".staging";
        var folderPromoted = false;
        ManagedNodeProcess? managedProcess = null;

        // The existence check comes before authorization and validation, so a duplicate name fails
        // fast without any network or detection work.
        if (Directory.Exists(instanceFolder))
        {
            throw new InvalidOperationException($"A instância '{config.Name}' já existe.");
        }

        var installAuth = await _authorizationService.AuthorizeForInstallAsync(cancellationToken);
        if (installAuth is null)
        {
            throw new InvalidOperationException("Sessão não autorizada.");
        }

        progress?.Report("Validando ambiente...");
        var existingConfigs = await _detectionService.LoadInstalledConfigsAsync(cancellationToken);
        // Validation sees the configs of already installed instances, so conflicts such as
        // duplicate names or ports can be rejected before any files are created.
        _installationValidator.ValidateForInstall(config, existingConfigs);
        _installationValidator.ValidateBundledDependencies();

        var nodeEnvironment = await _nodeDetectionService.DetectAsync(cancellationToken);
        _installationValidator.ValidateNodeRuntime(nodeEnvironment);

        var stagingCreated = false;
        try
        {
            // A staging folder left by an earlier interrupted run is deleted first, so the build
            // always starts from an empty directory.
            if (Directory.Exists(stagingFolder))
            {
                Directory.Delete(stagingFolder, true);
            }

            progress?.Report("Criando diretório temporário...");
            Directory.CreateDirectory(stagingFolder);
            // Set only after the directory exists, so the rollback never deletes a staging folder
            // this call did not create.
            stagingCreated = true;
            Log.Information("Staging criado");

            progress?.Report("Copiando template do servidor...");
            await CopyTemplateAsync(stagingFolder, progress, cancellationToken);

            progress?.Report("Gerando configuração...");
            // Config is saved before the identity is created. WriteIdentityToTemplateAsync then
            // reloads that config and overwrites its name and port with the identity's values.
            await _configRepository.SaveAsync(stagingFolder, config);

            var identity = await _identityStore.CreateIdentityAsync(
                stagingFolder,
                config.Name,
                config.Port,
                installAuth.ContaId,
                installAuth.AssinaturaId,
                installAuth.AccessKey,
                cancellationToken);
            await WriteIdentityToTemplateAsync(stagingFolder, identity, cancellationToken);

            progress?.Report("Copiando dependências offline...");
            await CopyBundledDependenciesAsync(stagingFolder, progress, cancellationToken);

            progress?.Report("Validando dependências...");
            // Validation runs after both copy steps. It requires node_modules, index.js and
            // config.json in staging, so an incomplete template never reaches the final folder.
            ValidateInstalledTemplate(stagingFolder);
            // The ready marker is written inside staging, so it only appears in the final folder
            // together with a validated build.
            WriteReadyState(stagingFolder);

            progress?.Report("Promovendo instalação para a pasta final...");
            // A single rename promotes the build. Clearing stagingCreated and setting
            // folderPromoted here hands rollback responsibility from the staging folder to the
            // final folder.
            Directory.Move(stagingFolder, instanceFolder);
            stagingCreated = false;
            folderPromoted = true;

            progress?.Report("Configurando firewall...");
            // The rule name embeds both the instance name and the port, for example "Bellalio -
            // api (Port 3001)" for name "api" and port 3001.
            var ruleName = $"Bellalio - {config.Name} (Port {config.Port})";
            var firewallSuccess = await _firewallService.OpenPortAsync(config.Port, ruleName);
            // A firewall failure is reported but not fatal; the install continues and the server
            // still starts.
            if (!firewallSuccess)
            {
                Log.Warning("Não foi possível abrir a porta no firewall automaticamente. Pode ser necessário executar como administrador.");
                progress?.Report("Aviso: Não foi possível configurar o firewall automaticamente.");
            }
            else
            {
                progress?.Report("Firewall configurado com sucesso.");
            }

            progress?.Report("Iniciando servidor e executando testes de readiness...");
            // If readiness fails, this helper stops and disposes its own process before
            // rethrowing. managedProcess then stays null, so the rollback treats the process as
            // stopped and removes the final folder.
            managedProcess = await StartServerForProductionAsync(
                instanceFolder,
                nodeEnvironment.NodePath,
                config,
                identity.InstanceId,
                progress,
                cancellationToken);
            // Registered before runtime state is saved. If saving fails, the rollback must both
            // stop the process and unregister it.
            _managedProcessStore.Register(instanceFolder, managedProcess);

            var runtimeState = new InstanceRuntimeState
            {
                InstanceId = identity.InstanceId,
                ProcessId = managedProcess.ProcessId,
                NodePath = nodeEnvironment.NodePath,
                FolderPath = instanceFolder,
                StartedAtUtc = DateTime.UtcNow
            };
            await _runtimeStateStore.SaveStateAsync(instanceFolder, runtimeState, cancellationToken);

            progress?.Report("Instalação concluída com sucesso! O servidor está rodando.");

            return new ServerInstance
            {
                Id = identity.InstanceId,
                Name = config.Name,
                FolderPath = instanceFolder,
                Port = config.Port,
                Status = ServerStatus.Running,
                CreatedAt = identity.CreatedAtUtc.ToLocalTime(),
                ProcessId = managedProcess.ProcessId
            };
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Falha na instalação do servidor {Name}", config.Name);

            // With no process, or one that already exited, nothing is still using the final
            // folder, so deleting it later is allowed.
            var processStopped = managedProcess is null || managedProcess.Process.HasExited;
            if (managedProcess is not null && !managedProcess.Process.HasExited)
            {
                try
                {
                    // CancellationToken.None is used so a cancelled install can still stop its
                    // process. The stop result decides whether the final folder may be deleted.
                    var stopResult = await _nodeRunner.StopAsync(managedProcess, CancellationToken.None);
                    await managedProcess.DisposeAsync();
                    _managedProcessStore.Unregister(instanceFolder);
                    processStopped = stopResult;
                    if (!processStopped)
                    {
                        // The folder is kept while the process may still be running and using its
                        // files.
                        Log.Warning("StopAsync retornou false durante rollback. Pasta final não será removida.");
                    }
                }
                catch (Exception stopEx)
                {
                    Log.Warning(stopEx, "Falha ao encerrar processo durante rollback. Pasta final não será removida.");
                    processStopped = false;
                }
            }
            else if (managedProcess is not null)
            {
                try
                {
                    await managedProcess.DisposeAsync();
                    _managedProcessStore.Unregister(instanceFolder);
                }
                catch (Exception disposeEx)
                {
                    Log.Warning(disposeEx, "Falha ao descartar processo durante rollback");
                }
            }

            // Only true before the rename. After promotion the staging path no longer exists and
            // the final folder is handled below.
            if (stagingCreated && Directory.Exists(stagingFolder))
            {
                try
                {
                    Directory.Delete(stagingFolder, true);
                    Log.Information("Staging removido após falha");
                }
                catch (Exception deleteEx)
                {
                    Log.Warning(deleteEx, "Falha ao remover staging");
                }
            }

            // The final folder is removed only when it was created by this call and no live
            // process remains. This keeps a pre-existing folder or a running server's files from
            // being deleted.
            if (processStopped && folderPromoted && Directory.Exists(instanceFolder))
            {
                try
                {
                    Directory.Delete(instanceFolder, true);
                    Log.Information("Pasta final removida após falha");
                }
                catch (Exception deleteEx)
                {
                    Log.Warning(deleteEx, "Falha ao remover pasta final");
                }
            }

            // Rethrows the original exception with its stack, after best-effort cleanup whose own
            // failures are only logged.
            throw;
        }
    }

    /// <summary>
    /// Copies the prebuilt node_modules shipped with the application into the instance. It runs no
    /// package manager and needs no network.
    /// </summary>
    private async Task CopyBundledDependenciesAsync(
        string folderPath,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        // Procura as dependências Node já preparadas dentro do pacote do PC.
        // Durante a instalação, apenas copiamos esses arquivos para a pasta da instância,
        // sem criar bat, sem executar npm e sem depender de internet.
        var bundledDependenciesPath = GetBundledDependenciesPath();

        // A missing bundle is fatal, because ValidateInstalledTemplate would otherwise fail later
        // without saying why.
        if (!Directory.Exists(bundledDependenciesPath))
        {
            throw new InvalidOperationException("As dependências Node embarcadas não foram encontradas. Execute o build.bat para preparar as dependências offline.");
        }

        var instanceNodeModulesPath = Path.Combine(folderPath, "node_modules");
        Directory.CreateDirectory(instanceNodeModulesPath);

        progress?.Report("Copiando módulos Node.js...");

        await CopyDirectoryRecursiveAsync(
            bundledDependenciesPath,
            instanceNodeModulesPath,
            progress,
            cancellationToken,
            0,
            copyNodeModules: true
        );

        Log.Information("Dependências embarcadas copiadas");
    }

    /// <summary>
    /// Resolves to a Resources/NodeDependencies/node_modules folder through
    /// AppConstants.ResolveResourcesPath.
    /// </summary>
    private static string GetBundledDependenciesPath()
    {
        return AppConstants.ResolveResourcesPath(
            "Resources",
            "NodeDependencies",
            "node_modules"
        );
    }

    /// <summary>
    /// Checks the minimum files a runnable instance needs. Each missing item raises its own
    /// InvalidOperationException, which triggers the install rollback.
    /// </summary>
    private static void ValidateInstalledTemplate(string folderPath)
    {
        var nodeModules = Path.Combine(folderPath, "node_modules");
        if (!Directory.Exists(nodeModules))
        {
            throw new InvalidOperationException("As dependências foram copiadas, mas o diretório node_modules não foi criado.");
        }

        var indexFile = Path.Combine(folderPath, "index.js");
        if (!File.Exists(indexFile))
        {
            throw new InvalidOperationException("O template não contém index após a instalação.");
        }

        var configFile = Path.Combine(folderPath, "config.json");
        if (!File.Exists(configFile))
        {
            throw new InvalidOperationException("O template não contém config.json após a instalação.");
        }
    }

    /// <summary>
    /// Starts Node in the instance folder and keeps it running only if every readiness check
    /// passes. The checks are, in order: health within the timeout, identity match, token
    /// acceptance when a token is set, and WebSocket connect when enabled.
    /// </summary>
    private async Task<ManagedNodeProcess> StartServerForProductionAsync(
        string folderPath,
        string nodePath,
        ServerConfig config,
        string expectedInstanceId,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        var readinessTimeout = TimeSpan.FromSeconds(AppConstants.DefaultReadinessTimeoutSeconds);

        var nodeProcess = await _nodeRunner.StartInstanceAsync(
            nodePath,
            folderPath,
            config,
            output => Log.Debug("[Readiness:{Name}] Saída recebida", config.Name),
            error => Log.Warning("[Readiness:{Name}] Erro recebido", config.Name),
            cancellationToken);

        try
        {
            var readinessDeadline = DateTime.UtcNow.Add(readinessTimeout);
            var healthVerified = false;

            // Polls /health about every 350 ms plus request time until the deadline. For example,
            // a 30-second timeout allows roughly 80 attempts against a fast-failing port. Each
            // attempt can take up to the 2-second HTTP timeout.
            while (DateTime.UtcNow < readinessDeadline)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // An exited process ends the wait immediately, with its exit code, instead of
                // waiting out the full timeout.
                if (nodeProcess.Process.HasExited)
                {
                    throw new InvalidOperationException($"O processo Node encerrou inesperadamente durante o teste de readiness (exit code {nodeProcess.Process.ExitCode}).");
                }

                // Health is treated as a boolean: any successful, parseable reply counts, whatever
                // its Status value.
                if (await ServerApiService.GetHealthFromFolderAsync(config.Port) != null)
                {
                    progress?.Report("Endpoint /health respondendo.");
                    healthVerified = true;
                    break;
                }

                await Task.Delay(350, cancellationToken);
            }

            if (!healthVerified)
            {
                throw new TimeoutException($"O servidor não respondeu no endpoint /health dentro de {readinessTimeout.TotalSeconds} segundos.");
            }

            var identity = await ServerApiService.GetIdentityFromFolderAsync(config.Port, cancellationToken);
            // Ordinal comparison requires an exact match with the identity just created. A
            // different server already listening on this port would answer health but fail here.
            if (identity is null || !string.Equals(identity.InstanceId, expectedInstanceId, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("A identidade do servidor não confere com a instância sendo instalada.");
            }
            progress?.Report("Identidade do servidor validada.");

            // The authenticated status check only runs when a non-blank token is configured. A
            // null reply means rejection or failure.
            if (!string.IsNullOrWhiteSpace(config.AuthToken))
            {
                var statusWithAuth = await ServerApiService.GetStatusFromFolderAsync(config.Port, config.AuthToken, cancellationToken);
                if (statusWithAuth is null)
                {
                    throw new InvalidOperationException("O servidor não aceitou o token de autenticação configurado.");
                }
                progress?.Report("Token de autenticação validado.");
            }

            if (config.EnableWebSocket)
            {
                var wsOk = await ServerApiService.TestWebSocketConnectionAsync(config.Port, config.AuthToken, cancellationToken);
                if (!wsOk)
                {
                    throw new InvalidOperationException("Não foi possível validar a conexão WebSocket do servidor.");
                }
                progress?.Report("Conexão WebSocket validada.");
            }

            progress?.Report("Testes de readiness concluídos com sucesso. Servidor mantido em execução.");
            return nodeProcess;
        }
        catch
        {
            await _nodeRunner.StopAsync(nodeProcess, CancellationToken.None);
            await nodeProcess.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// Loopback-only HTTP and WebSocket probes against the instance's port. Each call builds its
    /// own HttpClient with a 2-second timeout and disposes it.
    /// </summary>
    private static class ServerApiService
    {
        /// <summary>
        /// camelCase naming maps JSON fields such as "instanceId" onto the PascalCase properties of
        /// the response classes.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        /// <summary>
        /// Returns null on any failure, cancellation included, so the polling loop can simply retry
        /// until the deadline.
        /// </summary>
        public static async Task<ServerHealthResponse?> GetHealthFromFolderAsync(int port)
        {
            try
            {
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
                var response = await client.GetAsync($"http://127.0.0.1:{port}/health");

                if (!response.IsSuccessStatusCode)
                    return null;

                var json = await response.Content.ReadAsStringAsync();
                return JsonSerializer.Deserialize<ServerHealthResponse>(json, JsonOptions);
            }
            catch
            {
                return null;
            }
        }

        public static async Task<ServerIdentityResponse?> GetIdentityFromFolderAsync(int port, CancellationToken cancellationToken)
        {
            try
            {
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
                var response = await client.GetAsync($"http://127.0.0.1:{port}/identity", cancellationToken);

                if (!response.IsSuccessStatusCode)
                    return null;

                var json = await response.Content.ReadAsStringAsync(cancellationToken);
                return JsonSerializer.Deserialize<ServerIdentityResponse>(json, JsonOptions);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return null;
            }
        }

        public static async Task<ServerStatusResponse?> GetStatusFromFolderAsync(int port, string token, CancellationToken cancellationToken)
        {
            try
            {
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
                using var request = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{port}/status");
                // The token travels as a Bearer Authorization header. A non-success status such as
                // 401 becomes null.
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

                var response = await client.SendAsync(request, cancellationToken);
                if (!response.IsSuccessStatusCode)
                    return null;

                var json = await response.Content.ReadAsStringAsync(cancellationToken);
                return JsonSerializer.Deserialize<ServerStatusResponse>(json, JsonOptions);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return null;
            }
        }

        public static async Task<bool> TestWebSocketConnectionAsync(int port, string? token, CancellationToken cancellationToken)
        {
            try
            {
                using var ws = new System.Net.WebSockets.ClientWebSocket();
                if (!string.IsNullOrWhiteSpace(token))
                {
                    ws.Options.SetRequestHeader("Authorization", "Bearer " + token);
                }

                // The linked source ends the connect after 3 seconds or when the caller cancels,
                // whichever comes first. Either way the cancellation escapes the catch filter.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                cts.CancelAfter(TimeSpan.FromSeconds(3));

                await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/events"), cts.Token);
                // Success means only that the handshake reached the Open state. No message is
                // exchanged, and the socket is disposed on return.
                return ws.State == System.Net.WebSockets.WebSocketState.Open;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Log.Warning("Falha ao testar conexão WebSocket na porta {Port}", port);
                return false;
            }
        }
    }

    /// <summary>
    /// Only the nullness of this response is used, by the readiness loop.
    /// </summary>
    private class ServerHealthResponse
    {
        public string Status { get; set; } = "";
        public double Uptime { get; set; }
        public string Connection { get; set; } = "";
    }

    /// <summary>
    /// Only InstanceId is compared; the other fields are deserialized but unused.
    /// </summary>
    private class ServerIdentityResponse
    {
        public string InstanceId { get; set; } = "";
        public string Name { get; set; } = "";
        public double Uptime { get; set; }
        public string Connection { get; set; } = "";
    }

    private class ServerStatusResponse
    {
        public string Status { get; set; } = "";
        public string? Qr { get; set; }
    }

    /// <summary>
    /// The marker's presence is what ReconcileInstalledInstanceAsync requires. Its content is the
    /// UTC time in round-trip "O" format.
    /// </summary>
    private static void WriteReadyState(string folderPath)
    {
        var readyStatePath = RuntimePaths.GetReadyStatePath(folderPath);
        File.WriteAllText(readyStatePath, DateTimeOffset.UtcNow.ToString("O"));
    }

    /// <summary>
    /// Keeps the saved identity and config.json consistent. The identity is saved first, then the
    /// config's name and port are replaced with the identity's values. When no config loads, only
    /// the identity is saved.
    /// </summary>
    private async Task WriteIdentityToTemplateAsync(
        string instanceFolder,
        InstanceIdentity identity,
        CancellationToken cancellationToken)
    {
        await _runtimeStateStore.SaveIdentityAsync(instanceFolder, identity, cancellationToken);

        var existingConfig = await _configRepository.LoadAsync(instanceFolder);
        if (existingConfig is not null)
        {
            existingConfig.Name = identity.Name;
            existingConfig.Port = identity.Port;
            await _configRepository.SaveAsync(instanceFolder, existingConfig);
        }
    }

    /// <summary>
    /// Finds the template in three places, tried in order: next to the app base directory, next to
    /// the process executable, and three levels above the base directory. It copies top-level
    /// files, then each subfolder except node_modules.
    /// </summary>
    private async Task CopyTemplateAsync(
        string destinationFolder,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var templateFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NodeTemplate");

        if (!Directory.Exists(templateFolder))
        {
            // Environment.ProcessPath can be null, in which case "." is used and the path becomes
            // relative to the current directory.
            templateFolder = Path.Combine(Path.GetDirectoryName(Environment.ProcessPath) ?? ".", "NodeTemplate");
        }

        if (!Directory.Exists(templateFolder))
        {
            templateFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "NodeTemplate");
        }

        if (!Directory.Exists(templateFolder))
        {
            throw new DirectoryNotFoundException("Template não encontrado.");
        }

        var sourceFiles = Directory.GetFiles(templateFolder);
        var copiedFiles = 0;

        foreach (var sourceFile in sourceFiles)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var fileName = Path.GetFileName(sourceFile);
            var destFile = Path.Combine(destinationFolder, fileName);

            await using var sourceStream = File.OpenRead(sourceFile);
            // File.Create overwrites any existing destination file, so repeated copies into the
            // same folder replace content rather than fail.
            await using var destStream = File.Create(destFile);
            await sourceStream.CopyToAsync(destStream, cancellationToken);
            copiedFiles++;
        }

        var subDirs = Directory.GetDirectories(templateFolder);
        foreach (var subDir in subDirs)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var dirName = Path.GetFileName(subDir);

            // The template's own node_modules is skipped because the bundled dependencies are
            // copied separately by CopyBundledDependenciesAsync.
            if (string.Equals(dirName, "node_modules", StringComparison.OrdinalIgnoreCase))
            {
                Log.Information("Ignorando node_modules do template (dependencias serao copiadas de Resources/NodeDependencies)");
                continue;
            }

            var destSubDir = Path.Combine(destinationFolder, dirName);
            Directory.CreateDirectory(destSubDir);

            // The running total is passed in only for progress messages. The return value is just
            // the files copied under this subfolder, so adding it keeps the total exact.
            copiedFiles += await CopyDirectoryRecursiveAsync(
                subDir,
                destSubDir,
                progress,
                cancellationToken,
                copiedFiles,
                copyNodeModules: false
            );
        }

        Log.Information("Template copiado: {FileCount} arquivos", copiedFiles);
    }

    /// <summary>
    /// Recursively copies a folder and returns how many files it copied at all depths. copiedFiles
    /// is an offset used only to number progress messages across calls.
    /// </summary>
    private static async Task<int> CopyDirectoryRecursiveAsync(
        string source,
        string destination,
        IProgress<string>? progress,
        CancellationToken cancellationToken,
        int copiedFiles,
        bool copyNodeModules = false)
    {
        var count = 0;

        foreach (var file in Directory.GetFiles(source))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var fileName = Path.GetFileName(file);
            var destFile = Path.Combine(destination, fileName);

            await using var sourceStream = File.OpenRead(file);
            await using var destStream = File.Create(destFile);
            await sourceStream.CopyToAsync(destStream, cancellationToken);
            count++;

            // A message fires each time the overall count hits a multiple of 50. For example, with
            // an offset of 48 the second file here gives 50 and reports "(50 arquivos)".
            if ((copiedFiles + count) % 50 == 0)
            {
                progress?.Report($"Copiando template do servidor... ({copiedFiles + count} arquivos)");
            }
        }

        foreach (var subDir in Directory.GetDirectories(source))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var dirName = Path.GetFileName(subDir);

            // With copyNodeModules false, node_modules is skipped at every depth, not only at the
            // top.
            if (string.Equals(dirName, "node_modules", StringComparison.OrdinalIgnoreCase) && !copyNodeModules)
                continue;

            var destSubDir = Path.Combine(destination, dirName);
            Directory.CreateDirectory(destSubDir);
            // The child's offset includes files already counted at this level, so progress
            // numbering stays continuous through the recursion.
            count += await CopyDirectoryRecursiveAsync(
                subDir,
                destSubDir,
                progress,
                cancellationToken,
                copiedFiles + count,
                copyNodeModules
            );
        }

        return count;
    }
}
