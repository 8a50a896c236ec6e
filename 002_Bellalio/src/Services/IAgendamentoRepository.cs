/*
 * Persistence contract for Agendamento records. Reads, deletes and status updates scope by contaId
 * and assinaturaId together with the id, while insert and full update take the whole Agendamento.
 * Insert returns an int.
 */
using Bellalio.Models;

namespace Bellalio.Services;

public interface IAgendamentoRepository
{
    Task<List<Agendamento>> GetAgendamentosAsync(int contaId, int assinaturaId, CancellationToken ct = default);
    Task<Agendamento?> GetAgendamentoByIdAsync(int contaId, int assinaturaId, int id, CancellationToken ct = default);
    Task<int> InsertAgendamentoAsync(Agendamento agendamento, CancellationToken ct = default);
    Task UpdateAgendamentoAsync(Agendamento agendamento, CancellationToken ct = default);
    Task DeleteAgendamentoAsync(int contaId, int assinaturaId, int id, CancellationToken ct = default);
    /// <summary>
    /// Changes only the status, as an AgendamentoStatus value, without passing the whole record.
    /// </summary>
    Task UpdateAgendamentoStatusAsync(int contaId, int assinaturaId, int id, AgendamentoStatus status, CancellationToken ct = default);
}
