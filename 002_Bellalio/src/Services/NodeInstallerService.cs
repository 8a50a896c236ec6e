using Bellalio.Helpers;
using Bellalio.Models;
using Serilog;

namespace Bellalio.Services;

/// <summary>
/// Instala o Node.js pelo MSI que acompanha o pacote (Resources\NodeInstaller) com msiexec.
/// </summary>
public class NodeInstallerService : INodeInstallerService
{
    private readonly IProcessRunner _processRunner;

    public NodeInstallerService(IProcessRunner processRunner)
    {
        _processRunner = processRunner;
    }

    public bool IsInstallerAvailable() => File.Exists(GetInstallerPath());

    public string GetInstallerPath() => AppConstants.ResolveResourcesPath(
        AppConstants.ResourcesFolderName, AppConstants.NodeInstallerFolderName, AppConstants.NodeInstallerFileName);

    public async Task<NodeInstallResult> InstallAsync(CancellationToken cancellationToken = default)
    {
        var installerPath = GetInstallerPath();
        if (!File.Exists(installerPath))
            return NodeInstallResult.Failed(-1, "O instalador do Node.js não foi encontrado no pacote.");

        try
        {
            var result = await _processRunner.RunWithResultAsync(
                "msiexec",
                $"/i \"{installerPath}\" /passive /norestart",
                Path.GetDirectoryName(installerPath) ?? string.Empty,
                TimeSpan.FromMinutes(15),
                cancellationToken);

            Log.Information("Instalador do Node.js terminou com código {ExitCode}", result.ExitCode);
            // 0 = instalado; 3010 = instalado, reinicialização necessária; 1602 = cancelado pelo usuário.
            return result.ExitCode switch
            {
                0 or 3010 => NodeInstallResult.Ok(result.ExitCode),
                1602 => NodeInstallResult.Cancelled(),
                1603 => NodeInstallResult.Failed(1603, "Erro fatal durante a instalação do Node.js."),
                1638 => NodeInstallResult.Failed(1638, "Outra versão do Node.js já está instalada."),
                _ when result.TimedOut => NodeInstallResult.Failed(result.ExitCode, "A instalação do Node.js excedeu o tempo limite."),
                _ => NodeInstallResult.Failed(result.ExitCode, $"A instalação do Node.js falhou (código {result.ExitCode}).")
            };
        }
        catch (OperationCanceledException)
        {
            return NodeInstallResult.Cancelled();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Falha ao executar o instalador do Node.js");
            return NodeInstallResult.Failed(-1, "Não foi possível executar o instalador do Node.js.");
        }
    }
}
