namespace Bellalio.Services;

/// <summary>
/// Controle de acesso baseado em assinaturas e chaves.
/// Valida se assinatura está expirada ou inativa.
/// </summary>
public interface ISubscriptionAccessService
{
    /// <summary>
    /// Obtém todas as assinaturas de uma conta.
    /// </summary>
    Task<List<Bellalio.Models.SubscriptionAccessData>> GetSubscriptionsAsync(int contaId, CancellationToken ct = default);

    /// <summary>
    /// Valida se assinatura pode ser usada (não expirada e chave 'ATIVA').
    /// </summary>
    bool IsSubscriptionValid(Bellalio.Models.SubscriptionAccessData subscription);
}
