using Bellalio.Models;

namespace Bellalio.Services;

/// <summary>
/// Check IsInstallerAvailable before InstallAsync. ShowNodePrerequisiteDialog takes the same flag
/// to decide what it offers.
/// </summary>
public interface INodeInstallerService
{
    /// <summary>
    /// Verifica se o instalador embutido está disponível.
    /// </summary>
    bool IsInstallerAvailable();

    /// <summary>
    /// Obtém o caminho do instalador de Node.js embutido.
    /// </summary>
    string GetInstallerPath();

    /// <summary>
    /// Extrai e instala o Node.js embutido.
    /// </summary>
    Task<NodeInstallResult> InstallAsync(CancellationToken cancellationToken = default);
}
