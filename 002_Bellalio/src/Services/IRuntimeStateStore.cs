/*
 * Persists runtime state and an instance identity, each keyed by the instance folder path. Both
 * loads may return null. ClearStateAsync covers state only, because no member clears the identity.
 */
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Bellalio.Models;
using Serilog;

namespace Bellalio.Services;

public interface IRuntimeStateStore
{
    Task SaveStateAsync(
        string instanceFolder,
        InstanceRuntimeState state,
        CancellationToken cancellationToken = default);

    Task<InstanceRuntimeState?> LoadStateAsync(
        string instanceFolder,
        CancellationToken cancellationToken = default);

    Task ClearStateAsync(
        string instanceFolder,
        CancellationToken cancellationToken = default);

    Task SaveIdentityAsync(
        string instanceFolder,
        InstanceIdentity identity,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike IInstanceIdentityStore.LoadIdentityAsync, this load takes no access key.
    /// </summary>
    Task<InstanceIdentity?> LoadIdentityAsync(
        string instanceFolder,
        CancellationToken cancellationToken = default);
}
