using System;

namespace Bellalio.Models;

/// <summary>
/// Registro de versão do aplicativo armazenado no servidor.
/// </summary>
public sealed class VersaoRecord
{
    public int Id { get; set; }
    /// <summary>
    /// Both version strings may be null, and no format is enforced here.
    /// </summary>
    public string? VersaoA { get; set; }
    public string? VersaoB { get; set; }
    public DateTime CreateAt { get; set; }
}
