/*
 * Creates and loads an instance identity kept in an instance folder. Both operations take access
 * key bytes, and a load may return null.
 */
using Bellalio.Models;

namespace Bellalio.Services;

public interface IInstanceIdentityStore
{
    Task<InstanceIdentity> CreateIdentityAsync(
        string instanceFolder,
        string name,
        int port,
        int contaId,
        int assinaturaId,
        byte[] accessKey,
        CancellationToken cancellationToken = default);

    Task<InstanceIdentity?> LoadIdentityAsync(
        string instanceFolder,
        byte[] accessKey,
        CancellationToken cancellationToken = default);
}
