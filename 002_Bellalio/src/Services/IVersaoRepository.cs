/*
 * Reads version records, either the latest one or one by id, and either read may return null.
 */
using Bellalio.Models;

namespace Bellalio.Services;

public interface IVersaoRepository
{
    Task<VersaoRecord?> GetLatestAsync(CancellationToken ct = default);
    Task<VersaoRecord?> GetByIdAsync(int id, CancellationToken ct = default);
}
