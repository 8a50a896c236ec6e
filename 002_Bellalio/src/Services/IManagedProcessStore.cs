namespace Bellalio.Services;

/// <summary>
/// Armazena processos Node gerenciados indexados pelo caminho da pasta da instância.
/// Permite reconectar um processo em execução quando a janela de detalhes é reaberta,
/// evitando a necessidade de criar uma nova conexão desde o início.
/// </summary>
public interface IManagedProcessStore
{
    /// <summary>
    /// Registra um processo Node gerenciado para a instância indicada.
    /// Se já existir um processo registrado, o antigo é substituído (seu PID pode ser logado).
    /// </summary>
    /// <param name="instanceFolder">Caminho da pasta da instância.</param>
    /// <param name="process">Processo Node a ser registrado.</param>
    void Register(string instanceFolder, ManagedNodeProcess process);

    /// <summary>
    /// Obtém um processo Node gerenciado pelo caminho da pasta da instância.
    /// </summary>
    /// <param name="instanceFolder">Caminho da pasta da instância.</param>
    /// <returns>O processo se encontrado, caso contrário null.</returns>
    ManagedNodeProcess? Get(string instanceFolder);

    /// <summary>
    /// Remove o registro de um processo Node gerenciado.
    /// </summary>
    /// <param name="instanceFolder">Caminho da pasta da instância.</param>
    /// <returns>O processo removido se encontrado, caso contrário null.</returns>
    ManagedNodeProcess? Unregister(string instanceFolder);

    /// <summary>
    /// Verifica se existe um processo gerenciado para a instância indicada.
    /// </summary>
    bool Has(string instanceFolder);

    /// <summary>
    /// Retorna um snapshot (IReadOnly) de todos os processos Node gerenciados.
    /// </summary>
    IReadOnlyDictionary<string, ManagedNodeProcess> GetAll();

    /// <summary>
    /// Encerra de forma assíncrona todos os processos gerenciados pelo app.
    /// </summary>
    Task StopAllAsync();
}
