/*
 * Asynchronously provides a ComputerIdentity through a single get-or-create call.
 */
using Bellalio.Models;

namespace Bellalio.Services;

public interface IComputerIdentityService
{
    Task<ComputerIdentity> GetOrCreateIdentityAsync(CancellationToken cancellationToken = default);
}
