namespace Bellalio.Services;

/// <summary>
/// Permite descartar o cache de licenca em memoria.
/// </summary>
public interface ILicenseCacheInvalidation
{
    /// <summary>
    /// After this call the next license read cannot be served from the cached value.
    /// </summary>
    void InvalidateLicenseCache();
}
