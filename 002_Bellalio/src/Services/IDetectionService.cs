/*
 * Finds server instances, loads installed configs, looks one up by name and checks whether a port
 * is taken.
 */
using Bellalio.Models;

namespace Bellalio.Services;

public interface IDetectionService
{
    Task<List<ServerInstance>> DetectInstancesAsync();
    Task<List<ServerConfig>> LoadInstalledConfigsAsync(CancellationToken cancellationToken = default);
    Task<bool> IsPortInUseAsync(int port);
    Task<ServerInstance?> GetInstanceByNameAsync(string name);
}
