using Bellalio.Models;

namespace Bellalio.Services;

/// <summary>
/// When they are not set, the properties default to a new Agendamento and an empty reason.
/// </summary>
public class AgendamentoStatusChangedEventArgs : EventArgs
{
    /// <summary>Agendamento que mudou de status.</summary>
    public Agendamento Agendamento { get; init; } = new();

    /// <summary>Descrição do evento.</summary>
    public string Motivo { get; init; } = string.Empty;
}

/// <summary>
/// Informa a mudança de status do envio de um contato de um agendamento.
/// </summary>
public class EnvioContatoEventArgs : EventArgs
{
    /// <summary>
    /// Identifies the schedule and the per-contact send by id rather than carrying the objects.
    /// </summary>
    public int AgendamentoId { get; init; }
    public int EnvioId { get; init; }
    /// <summary>
    /// The status is carried as a plain int.
    /// </summary>
    public int EnvioStatus { get; init; }
}

/// <summary>
/// Informações de progresso durante o processamento de um agendamento.
/// </summary>
public class AgendamentoProgresso
{
    /// <summary>Quantidade de contatos já processados.</summary>
    public int Processadas { get; init; }

    /// <summary>Total de contatos a processar.</summary>
    public int Total { get; init; }

    /// <summary>Próximo horário de envio programado.</summary>
    public DateTime? ProximoEnvioEm { get; init; }

    /// <summary>true = dentro do horário de disparo; false = fora da janela (aguardando).</summary>
    public bool DentroDaJanela { get; init; }

    /// <summary>Texto de exibição da janela de disparo.</summary>
    public string JanelaDisplay { get; init; } = string.Empty;
}
