namespace Bellalio.Models;

/// <summary>
/// None means the update went through, and every other value names the reason it was refused.
/// </summary>
public enum ContactUpdateFailure
{
    None,
    InvalidGroup,      // grupo_id não existe no escopo da sessão
    InvalidList,       // lista_id não existe no escopo da sessão
    ListNotInGroup,    // lista_id existe na sessão, mas pertence a outro grupo
    BlockedByEnvio,    // registro tem envio ativo ("Pendente") e não pode ser alterado
    NotFound,          // registro não existe ou não pertence ao escopo da sessão
    Error              // falha de banco genérica
}
