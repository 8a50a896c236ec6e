namespace Bellalio.Models;

/// <summary>
/// Representa o estado de envio de um registro da tabela `envio`.
/// Stored as INT in database: 1 = Pendente, 2 = Enviado, 3 = Falha
/// </summary>
public enum EnvioStatus
{
    /// <summary>
    /// These numbers match the database INT. There is no zero member, so default(EnvioStatus) has
    /// no name.
    /// </summary>
    Pendente = 1,
    Enviado = 2,
    Falha = 3
}
