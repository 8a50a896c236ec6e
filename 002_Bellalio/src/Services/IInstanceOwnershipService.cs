using Bellalio.Models;

namespace Bellalio.Services;

/// <summary>
/// An identity saved with one access key is read back only with that key. The load call throws
/// instead of returning null, so callers catch rather than null-check.
/// </summary>
public interface IInstanceOwnershipService
{
    /// <summary>
    /// Cifra o ClaimsIdentity e a assinatura persistida com AES-256-GCM e
    /// grava data/instance-owner.dat. Se a decifragem falhar (outra maquina),
    /// pode juntar num backup encriptado committed (data/instance-migration.dat)
    /// antes do arquivo local. Apenas em fluxos nao-interativos.
    /// </summary>
    Task SaveProtectedIdentityAsync(
        string instanceFolder,
        InstanceIdentity identity,
        byte[] accessKey,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Le e decifra data/instance-owner.dat e retorna identidade protegida.
    /// Lanca InvalidOperationException se E_OWNERSHIP_ERROR (arquivo ausente, tamper ou chave divergente).
    /// </summary>
    Task<InstanceIdentity> LoadProtectedIdentityAsync(
        string instanceFolder,
        byte[] accessKey,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Valida campos desencriptados da identidade.
    /// </summary>
    bool ValidateIdentityFields(InstanceIdentity identity);
}
