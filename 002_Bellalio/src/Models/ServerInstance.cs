namespace Bellalio.Models;

/// <summary>
/// Uma instância (servidor Node.js local) instalada nesta máquina.
/// </summary>
public class ServerInstance
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string FolderPath { get; set; } = string.Empty;
    public int Port { get; set; }
    public ServerStatus Status { get; set; }
    public DateTime CreatedAt { get; set; }
    public int? ProcessId { get; set; }
}
