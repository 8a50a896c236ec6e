/*
 * Checks preconditions for installing a server instance and throws InvalidOperationException with
 * a user-facing message at the first failed rule. It covers the instance settings, the detected
 * Node.js and npm runtime, and the Node packages shipped with the application. The timed methods
 * log success or the exception through the action log and rethrow, so callers still see the
 * original error; ValidateNodeEnvironment runs the shared runtime checks without logging.
 */
using System.IO;
using Bellalio.Models;
using Bellalio.Helpers;

namespace Bellalio.Services;

public class InstallationValidator : IInstallationValidator
{
    private readonly IActionLogService _actionLog;

    public InstallationValidator(IActionLogService? actionLogService = null)
    {
        _actionLog = actionLogService ?? new ActionLogService();
    }

    public void ValidateForInstall(ServerConfig config, IEnumerable<ServerConfig> existingConfigs)
    {
        using var timer = _actionLog.BeginAction(nameof(ValidateForInstall), nameof(InstallationValidator));
        try
        {
            // The null check sits inside the try so a null config is also logged as a failed
            // action before being rethrown.
            ArgumentNullException.ThrowIfNull(config);

            // Later checks and the stored name use the trimmed text, e.g. "  Loja 1  " is checked
            // and saved as "Loja 1".
            var normalizedName = config.Name?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(normalizedName))
                throw new InvalidOperationException("O nome é obrigatório.");

            if (normalizedName.Length > 80)
                throw new InvalidOperationException("O nome deve ter no máximo 80 caracteres.");

            if (normalizedName.Equals("app-logs", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("O nome informado é reservado pelo sistema.");

            // Any character from Path.GetInvalidFileNameChars, such as a path separator, rejects
            // the name.
            if (normalizedName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new InvalidOperationException("O nome contém caracteres inválidos.");

            if (config.Port < 1 || config.Port > 65535)
                throw new InvalidOperationException("A porta deve estar entre 1 e 65535.");

            // Ports of the given existing configs are checked first, then live TCP listeners on
            // this machine, so a port is refused both when another instance claims it and when any
            // process is listening on it.
            var reservedPorts = existingConfigs.Select(c => c.Port).ToHashSet();
            if (reservedPorts.Contains(config.Port))
                throw new InvalidOperationException($"A porta {config.Port} já está atribuída a outra instância.");

            var portInUse = System.Net.NetworkInformation.IPGlobalProperties
                .GetIPGlobalProperties()
                .GetActiveTcpListeners()
                .Any(ep => ep.Port == config.Port);

            if (portInUse)
                throw new InvalidOperationException($"A porta {config.Port} está em uso por outro processo.");

            // Inclusive ranges: MaxRetries 0 to 50, RetryDelayMs 0 to 600000 (ten minutes); 0
            // passes both checks.
            if (config.MaxRetries < 0 || config.MaxRetries > 50)
                throw new InvalidOperationException("O número máximo de tentativas deve estar entre 0 e 50.");

            if (config.RetryDelayMs < 0 || config.RetryDelayMs > 600_000)
                throw new InvalidOperationException("O intervalo de tentativas deve estar entre 0 e 600000 ms.");

            // Length counts characters, so a token of 31 characters fails and one of 32 passes;
            // whitespace-only tokens fail regardless of length.
            if (string.IsNullOrWhiteSpace(config.AuthToken) || config.AuthToken.Length < 32)
                throw new InvalidOperationException("O token de autenticação deve ter pelo menos 32 caracteres.");

            config.Name = normalizedName;
            config.BindAddress = string.IsNullOrWhiteSpace(config.BindAddress) ? "0.0.0.0" : config.BindAddress.Trim();
            timer.Complete();
        }
        catch (Exception ex)
        {
            timer.Fail(ex);
            throw;
        }
    }

    public void ValidateNodeEnvironment(NodeEnvironment environment)
    {
        ArgumentNullException.ThrowIfNull(environment);
        ValidateNodeCore(environment);
    }

    /// <summary>
    /// Validação completa do runtime ANTES de executar `npm install`.
    /// Exige Node.js + npm OK. Use pelo fluxo de instalação de instância.
    /// </summary>
    public void ValidateNodeRuntime(NodeEnvironment environment)
    {
        using var timer = _actionLog.BeginAction(nameof(ValidateNodeRuntime), nameof(InstallationValidator));
        try
        {
            ArgumentNullException.ThrowIfNull(environment);

            // Installer availability only changes the message; both branches throw before the
            // shared checks run.
            if (!environment.IsNodeInstalled)
            {
                if (environment.IsNodeInstallerAvailable)
                    throw new InvalidOperationException(
                        "O Node.js nao foi encontrado. O instalador offline esta disponivel no pacote. Execute a instalacao a partir do aplicativo.");

                throw new InvalidOperationException(
                    "O Node.js nao foi encontrado e o instalador offline nao esta disponivel neste pacote.");
            }

            ValidateNodeCore(environment);
            timer.Complete();
        }
        catch (Exception ex)
        {
            timer.Fail(ex);
            throw;
        }
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure wins: installed flag, Node path set and
    /// present on disk, major version against AppConstants.MinimumNodeVersionMajor, npm path set
    /// and present, then whether npm could be run.
    /// </summary>
    private static void ValidateNodeCore(NodeEnvironment environment)
    {
        if (!environment.IsNodeInstalled)
            throw new InvalidOperationException("Node.js não foi detectado no ambiente atual.");

        if (string.IsNullOrWhiteSpace(environment.NodePath))
            throw new InvalidOperationException("Não foi possível determinar o caminho do Node.js.");

        if (!File.Exists(environment.NodePath))
            throw new InvalidOperationException("O executável do Node.js não foi encontrado no caminho informado.");

        if (environment.NodeMajorVersion < AppConstants.MinimumNodeVersionMajor)
            throw new InvalidOperationException($"A instalação requer Node.js 20+. Versão detectada: {environment.NodeVersion}.");

        if (string.IsNullOrWhiteSpace(environment.NpmPath))
            throw new InvalidOperationException("Não foi possível determinar o caminho do npm.");

        if (!File.Exists(environment.NpmPath))
            throw new InvalidOperationException("O executável npm não foi encontrado no caminho informado.");

        if (!environment.IsNpmInstalled)
            throw new InvalidOperationException("npm foi localizado, mas não pôde ser executado.");
    }

    public void ValidateBundledDependencies()
    {
        using var timer = _actionLog.BeginAction(nameof(ValidateBundledDependencies), nameof(InstallationValidator));
        try
        {
            var nodeDepsDir = AppConstants.ResolveResourcesPath("Resources", "NodeDependencies", "node_modules");

            if (!Directory.Exists(nodeDepsDir))
                throw new InvalidOperationException(
                    $"As dependencias Node embarcadas nao foram encontradas em '{nodeDepsDir}'. Execute o build.bat para preparar as dependencias offline.");

            // Scoped packages are joined with Path.Combine so the scope folder and package folder
            // use the platform separator. Each package needs its folder and a package.json; the
            // loop stops at the first one missing.
            var requiredPackages = new[]
            {
                Path.Combine("@whiskeysockets", "baileys"),
                Path.Combine("@hapi", "boom"),
                "express",
                "pino"
            };

            foreach (var pkg in requiredPackages)
            {
                var pkgDir = Path.Combine(nodeDepsDir, pkg);
                if (!Directory.Exists(pkgDir))
                    throw new InvalidOperationException(
                        $"O modulo '{pkg}' nao foi encontrado nas dependencias embarcadas. Execute o build.bat para preparar as dependencias offline.");

                var packageJsonPath = Path.Combine(pkgDir, "package.json");
                if (!File.Exists(packageJsonPath))
                    throw new InvalidOperationException(
                        $"O arquivo package.json do modulo '{pkg}' nao foi encontrado. Execute o build.bat para preparar as dependencias offline.");
            }

            timer.Complete();
        }
        catch (Exception ex)
        {
            timer.Fail(ex);
            throw;
        }
    }
}
