/*
 * Outcome of an instance authorization; Denied is one shared instance with IsAuthorized false and
 * the ids left at zero.
 */
namespace Bellalio.Services;

public class InstanceAuthorizationResult
{
    public bool IsAuthorized { get; init; }
    public int ContaId { get; init; }
    public int AssinaturaId { get; init; }
    public string? InstanceId { get; init; }

    public static InstanceAuthorizationResult Denied { get; } = new() { IsAuthorized = false };
}
