/*
 * Contract for running Agendamento items. It is given server view models and sending targets, and
 * it starts, stops or marks items unavailable. It advances through TickAsync or through a monitor
 * controlled by StartMonitor and StopMonitor. It raises StatusChanged and EnvioContatoAtualizado
 * and exposes Ativos as a read-only list.
 */
using Bellalio.Models;
using Bellalio.ViewModels;

namespace Bellalio.Services;

public interface IAgendamentoSchedulerService
{
    IReadOnlyList<Agendamento> Ativos { get; }
    event EventHandler<AgendamentoStatusChangedEventArgs>? StatusChanged;
    event EventHandler<EnvioContatoEventArgs>? EnvioContatoAtualizado;

    void SetServers(IEnumerable<ServerInstanceViewModel> servers);

    void SetAlvos(IEnumerable<SendingInstanceTarget> alvos);

    void BindAgendamentoToLocalInstances(Agendamento agendamento);

    /// <summary>
    /// This method and IniciarAsync both return an Agendamento, so callers should keep the returned
    /// instance rather than assume the argument was updated.
    /// </summary>
    Task<Agendamento> RetomarMonitoramentoAsync(Agendamento agendamento, CancellationToken ct = default);

    Task<Agendamento> IniciarAsync(Agendamento agendamento, CancellationToken ct = default);

    Task PararAsync(Agendamento agendamento, CancellationToken ct = default);

    Task IndisponibilizarAsync(Agendamento agendamento, CancellationToken ct = default);

    Task TickAsync(CancellationToken ct = default);

    void StartMonitor();

    void StopMonitor();

    /// <summary>
    /// Synchronous and keyed by id alone, without account or subscription scope.
    /// </summary>
    AgendamentoProgresso ObterProgresso(int agendamentoId);
}
