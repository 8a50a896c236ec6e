/*
 * Holds ContaId, AssinaturaId and the AccessKey bytes; each must be set when created.
 */
namespace Bellalio.Services;

public class InstanceInstallAuthorizationResult
{
    public required int ContaId { get; init; }
    public required int AssinaturaId { get; init; }
    public required byte[] AccessKey { get; init; }
}
