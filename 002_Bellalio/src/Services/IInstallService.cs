/*
 * Installs a server from a ServerConfig and rebuilds a ServerInstance from an existing folder. It
 * also picks a free port and checks whether a folder name is available.
 */
using Bellalio.Models;

namespace Bellalio.Services;

public interface IInstallService
{
    Task<ServerInstance> InstallAsync(
        ServerConfig config,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default);

    Task<ServerInstance> ReconcileInstalledInstanceAsync(
        string instanceFolder,
        CancellationToken cancellationToken = default);

    int FindAvailablePort();
    bool IsFolderAvailable(string name);
}
