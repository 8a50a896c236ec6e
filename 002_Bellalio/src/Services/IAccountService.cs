/*
 * Declares one contract for account, subscription, plan, consumption and send-queue data, together
 * with synchronous properties that describe the current account. SetCurrentAccountAsync and
 * ClearCurrentAccountAsync sit beside the read-only Current* properties and HasCurrentAccount.
 * Every asynchronous member takes an optional CancellationToken.
 */
using Bellalio.Models;

namespace Bellalio.Services;

public interface IAccountService
{
    Task<bool> CnpjExistsAsync(string cnpj, CancellationToken ct = default);

    Task<bool> EmailExistsAsync(string email, CancellationToken ct = default);

    /// <summary>
    /// The nullable int lets a ddd string that matches nothing come back as null rather than as an
    /// id.
    /// </summary>
    Task<int?> GetDddIdAsync(string ddd, CancellationToken ct = default);

    /// <summary>
    /// Returns a nullable AccountData, so a caller must handle a null result before using the
    /// account.
    /// </summary>
    Task<AccountData?> CreateAccountAsync(
        string cnpj,
        string razaoSocial,
        string nomeFantasia,
        int? municipioId,
        string email,
        string fone,
        string hashedPassword,
        string computerIdentifier,
        string? computerName,
        CancellationToken ct = default);

    /// <summary>
    /// Also takes computerIdentifier, so a sign-in call must supply the machine identity besides
    /// email and password.
    /// </summary>
    Task<AccountData?> AuthenticateAsync(string email, string password, string computerIdentifier, CancellationToken ct = default);

    Task<AccountData?> GetAccountByEmailAsync(string email, CancellationToken ct = default);

    Task<bool> UpdatePasswordAsync(string email, string hashedPassword, CancellationToken ct = default);

    Task<AccountProfileData?> GetAccountProfileAsync(int contaId, CancellationToken ct = default);

    /// <summary>
    /// Every field defaults to null, and a null field is left unchanged.
    /// </summary>
    Task<bool> UpdateAccountProfileAsync(
        int contaId,
        string? razaoSocial = null,
        string? nomeFantasia = null,
        int? municipioId = null,
        string? email = null,
        string? fone = null,
        CancellationToken ct = default);

    /// <summary>
    /// search is optional, and limit defaults to 50, which caps how many MunicipioData rows one
    /// call asks for.
    /// </summary>
    Task<List<MunicipioData>> GetMunicipiosAsync(string? search = null, int limit = 50, CancellationToken ct = default);

    Task<List<SubscriptionData>> GetAccountSubscriptionsAsync(CancellationToken ct = default);

    Task<bool> SwitchCurrentSubscriptionAsync(int assinaturaId, CancellationToken ct = default);

    Task<bool> ValidateLicenseAsync(CancellationToken ct = default);

    Task<PlanData?> GetPlanByIdAsync(int planoId, CancellationToken ct = default);

    Task<List<PlanData>> GetPlansAsync(CancellationToken ct = default);

    Task<bool> ActivateDemoSubscriptionAsync(
        string computerIdentifier,
        string? computerName,
        CancellationToken ct = default);

    /// <summary>
    /// This method and CreateNewPendingPaidSubscriptionAsync have the same signature, so the
    /// compiler cannot catch a call to the wrong one. Check which of the two a caller needs.
    /// </summary>
    Task<bool> CreatePendingPaidSubscriptionAsync(
        string computerIdentifier,
        string? computerName,
        int planoId,
        string? nome = null,
        CancellationToken ct = default);

    Task<bool> CreateNewPendingPaidSubscriptionAsync(
        string computerIdentifier,
        string? computerName,
        int planoId,
        string? nome = null,
        CancellationToken ct = default);

    Task<bool> UpdateSubscriptionNameAsync(int assinaturaId, string nome, CancellationToken ct = default);

    Task<int> GetTotalConsumptionAsync(int contaId, CancellationToken ct = default);

    Task<int> GetMessageLimitAsync(int contaId, CancellationToken ct = default);

    Task RecordConsumptionAsync(
        int contaId,
        int? assinaturaId,
        int campanhaId,
        int listaNomeId,
        string instanciaNome,
        string destinatarioNome,
        string destinatarioFone,
        string status,
        string? mensagemErro = null,
        CancellationToken ct = default);

    /// <summary>
    /// Takes the same identifying parameters as RecordConsumptionAsync, but swaps status for
    /// limiteEnvio and returns a nullable int instead of nothing.
    /// </summary>
    Task<int?> TryReserveSendSlotAsync(
        int contaId,
        int? assinaturaId,
        int campanhaId,
        int listaNomeId,
        string instanciaNome,
        string destinatarioNome,
        string destinatarioFone,
        string? mensagemErro,
        int limiteEnvio,
        CancellationToken ct = default);

    Task UpdateConsumptionStatusAsync(
        int consumoId,
        string status,
        string? mensagemErro = null,
        CancellationToken ct = default);

    /// <summary>
    /// timeoutMinutes defaults to 10 when omitted.
    /// </summary>
    Task<int> CleanupAbandonedReservationsAsync(int timeoutMinutes = 10, CancellationToken ct = default);

    Task<bool> ValidateSubscriptionOwnershipAsync(
        int contaId,
        int assinaturaId,
        CancellationToken ct = default);

    Task SetCurrentAccountAsync(AccountData account, CancellationToken ct = default);

    Task ClearCurrentAccountAsync(CancellationToken ct = default);

    /// <summary>
    /// The properties below are read synchronously, unlike the rest of the contract.
    /// CurrentAccountId and CurrentSendLimit are non-nullable ints, so they still hold a value
    /// while HasCurrentAccount is false, and a caller should check that flag first.
    /// </summary>
    bool HasCurrentAccount { get; }

    int CurrentAccountId { get; }

    int? CurrentAssinaturaId { get; }

    string? CurrentAssinaturaNome { get; }

    string? CurrentPlan { get; }

    int CurrentSendLimit { get; }

    DateTime? CurrentExpiration { get; }

    int? CurrentAssinaturaStatusId { get; }

    string? CurrentComputerIdentifier { get; }

    bool HasActiveSubscription { get; }

    int? PendingPaymentAssinaturaId { get; }

    /// <summary>
    /// The send-queue members take contaId and assinaturaId explicitly instead of reading
    /// CurrentAccountId. Most also take campanhaId and listaNomeId to address one campaign and list
    /// pair.
    /// </summary>
    Task<List<EnvioRecord>> GetEnvioRecordsAsync(int contaId, int assinaturaId, int campanhaId, int listaNomeId, CancellationToken ct = default);

    Task<int> CopyListToEnvioAsync(int contaId, int assinaturaId, int campanhaId, int listaNomeId, CancellationToken ct = default);

    /// <summary>
    /// envioStatus is a plain int rather than EnvioStatus, so callers convert it themselves; for
    /// example, (int)EnvioStatus.Enviado passes 2. The signature does not reject an int outside the
    /// enum's values.
    /// </summary>
    Task UpdateEnvioStatusAsync(int contaId, int assinaturaId, int envioId, int envioStatus, CancellationToken ct = default);

    /// <summary>
    /// enviar is a free string, and this contract constrains its values in no way.
    /// </summary>
    Task UpdateEnvioEnviarAsync(int contaId, int assinaturaId, int envioId, string enviar, CancellationToken ct = default);

    Task<int> ResetEnvioStatusAsync(int contaId, int assinaturaId, int campanhaId, int listaNomeId, CancellationToken ct = default);

    Task<int> DeleteEnvioRecordsAsync(int contaId, int assinaturaId, int campanhaId, int listaNomeId, CancellationToken ct = default);

    Task<int> SyncNewContactsToEnvioAsync(int contaId, int assinaturaId, int campanhaId, int listaNomeId, CancellationToken ct = default);

    Task<EnvioCounts> GetEnvioCountsAsync(int contaId, int assinaturaId, int campanhaId, int listaNomeId, CancellationToken ct = default);

    /// <summary>
    /// These two option lookups take no account or subscription ids, unlike the queue methods
    /// above.
    /// </summary>
    Task<List<EnvioCampaignFilterOption>> GetEnvioCampaignOptionsAsync(CancellationToken ct = default);

    Task<List<EnvioListFilterOption>> GetEnvioListaOptionsAsync(CancellationToken ct = default);

    /// <summary>
    /// Both filters default to null when omitted.
    /// </summary>
    Task<SendDashboardData> GetSendDashboardDataAsync(int? campanhaId = null, int? listaNomeId = null, CancellationToken ct = default);
}
