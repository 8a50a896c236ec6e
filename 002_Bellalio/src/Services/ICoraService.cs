namespace Bellalio.Services;

/// <summary>
/// Servico de integracao com API PIX da Cora.
/// </summary>
public interface ICoraService
{
    /// <summary>
    /// Cria invoice PIX com vencimento quase imediato (3 minutos)
    /// para liberacao rapida de acesso.
    /// </summary>
    Task<CoraInvoiceResult> CreatePixInvoiceAsync(
        string customerName,
        string customerDocument,
        string customerEmail,
        long amountCents,
        DateTime dueDate,
        string service,
        CancellationToken ct = default);

    /// <summary>
    /// Consulta status de invoice por ID.
    /// </summary>
    Task<CoraInvoiceResult> GetInvoiceAsync(
        string invoiceId,
        CancellationToken ct = default);

    /// <summary>
    /// Harness de homologacao OFFLINE: informa se o ambiente Cora em uso
    /// esta em homologacao, e portanto sujeito a faturas Stub Status=APPROVED.
    /// Usado pelo orquestrador para retornar CoraHomologacaoApproved.
    /// Reflete F8, guard de app.exe e forca explicita de dev — nao toca rede.
    /// </summary>
    Task<bool> IsHomologacaoAsync(CancellationToken ct = default);
}
