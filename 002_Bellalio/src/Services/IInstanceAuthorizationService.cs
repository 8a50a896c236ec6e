/*
 * Authorizes either an existing instance folder, optionally against an expected id, or a new
 * installation, and each case has its own result type.
 */
namespace Bellalio.Services;

public interface IInstanceAuthorizationService
{
    Task<InstanceAuthorizationResult> AuthorizeAsync(
        string instanceFolder,
        string? expectedInstanceId = null,
        CancellationToken ct = default);

    Task<InstanceInstallAuthorizationResult> AuthorizeForInstallAsync(
        CancellationToken ct = default);
}
