namespace Bellalio.Models;

/// <summary>
/// Instância usada por um agendamento (JSON camelCase em envioAgendamentos.instancias).
/// </summary>
public class AgendamentoInstancia
{
    public string InstanceId { get; set; } = string.Empty;
    public int Port { get; set; }
    public string Name { get; set; } = string.Empty;

    public AgendamentoInstancia Clone() => new()
    {
        InstanceId = InstanceId,
        Port = Port,
        Name = Name
    };
}
