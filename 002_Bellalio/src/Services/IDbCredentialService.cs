namespace Bellalio.Services;

/// <summary>
/// Acesso as credenciais de banco de dados e listagens SQL.
/// Abstrai security\ConnectionInfo.txt do Service de contatos.
/// </summary>
public interface IDbCredentialService
{
    /// <summary>
    /// Retorna a lista de DDDs distintos da tabela ddd, ordenada ascendente.
    /// Cada item e "dddNumero - Municipio (UF)". Retorna lista vazia em caso de falha.
    /// </summary>
    Task<List<string>> GetDddListAsync();
}
