using System;

namespace Bellalio.Models;

/// <summary>
/// Identidade persistente de uma instância separada por porta.
/// </summary>
public class InstanceIdentity
{
    public int Version { get; set; } = 1;
    /// <summary>
    /// The "N" format gives 32 hex digits without dashes; each new object gets a fresh id and
    /// creation time unless set afterwards.
    /// </summary>
    public string InstanceId { get; set; } = Guid.NewGuid().ToString("N");
    public int Port { get; set; }
    public int ContaId { get; set; }
    public int AssinaturaId { get; set; }
    public string Name { get; set; } = string.Empty;
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Estado runtime não persistido do processo Node associado a uma instância.
/// </summary>
public class InstanceRuntimeState
{
    public string InstanceId { get; set; } = string.Empty;
    public int ProcessId { get; set; }
    public DateTime StartedAtUtc { get; set; }
    public string NodePath { get; set; } = string.Empty;
    public string FolderPath { get; set; } = string.Empty;
}
