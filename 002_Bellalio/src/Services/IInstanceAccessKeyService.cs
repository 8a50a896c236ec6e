/*
 * Supplies the access key as raw bytes, and one of its two methods may also create the key.
 */
namespace Bellalio.Services;

public interface IInstanceAccessKeyService
{
    Task<byte[]> GetAccessKeyAsync(CancellationToken ct = default);
    Task<byte[]> GetOrCreateAccessKeyAsync(CancellationToken ct = default);
}
