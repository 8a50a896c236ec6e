using Bellalio.Models;

namespace Bellalio.Services;

/// <summary>
/// Repositorio somente-leitura para listagem de contatos.
/// Responsabilidade unica: SELECT lightweight que alimenta a DataGridSending.
/// Queries agregadas (stats, paginacao, resolucao de destinatarios) vivem
/// em IContactListRepository, que e a fonte de verdade para grupos/listas.
/// </summary>
public interface IContactRepository
{
    /// <summary>
    /// Executa SELECT atualizado de contatos (joins: listas + listas_nomes + grupos, ddd_id → ddd)
    /// e retorna a lista de Contact. Usado para refresh explicito do DataGridSending.
    /// </summary>
    Task<List<Contact>> LoadAsync(CancellationToken ct = default);
}
