using System.Collections.Generic;
using Bellalio.Models;

namespace Bellalio.Services;

/// <summary>
/// Servico de pagamentos PIX via Cora. Compoe o CoraService, validator e
/// paymentRepository. Gerencia emissao de invoice, consulta de status e
/// aplicacao de liberacao/bloqueio automatico apos confirmacao.
/// </summary>
public interface IPaymentService
{
    /// <summary>
    /// Emite nova invoice PIX para o plano informado ou retorna existente.
    /// Valida CPF/CNPJ, nome e email antes da chamada na API.
    /// Persiste tx_id, code e vencimento no banco de dados.
    /// </summary>
    Task<PixChargeData> GetOrCreateChargeAsync(
        PlanData plano,
        int? assinaturaId = null,
        CancellationToken ct = default);

    /// <summary>
    /// Consulta status da invoice na API Cora e atualiza banco.
    /// Se status = ACCEPTED (pago), aplica liberacao:
    ///   - Atualiza assinaturas.chave = 'ATIVA'
    ///   - Atualiza assinaturas.inicio = now()
    ///   - Atualiza assinaturas.termino = now() + ciclo_dias
    /// Se status = EXPIRED (vencido sem pagamento), aplica bloqueio:
    ///   - Atualiza assinaturas.chave = 'INATIVA'
    /// Retorna true se houve mudanca de status (para refresh de UI).
    /// </summary>
    Task<bool> CheckAndApplyPaymentAsync(
        int? assinaturaId = null,
        CancellationToken ct = default);

    /// <summary>
    /// Harness de desenvolvimento: simula confirmacao de pagamento
    /// e aplica liberacao imediatamente sem consultar Cora API.
    /// Util para testes de fluxo em producao.
    /// </summary>
    Task<bool> SimulatePaymentConfirmedAsync(
        PlanData plano,
        int? assinaturaId = null,
        CancellationToken ct = default);

    /// <summary>
    /// Informa se o ambiente Cora atual esta em homologacao. Delega ao ICoraService registrado.
    /// Reflete F8, forca explicita de dev e guard de app.exe — lido do banco global.
    /// </summary>
    Task<bool> IsCoraHomologacaoAsync(CancellationToken ct = default);

    /// <summary>
    /// Informa se a assinatura informada tem cobranca aberta na tabela payments
    /// (cora_invoice_id nao nulo e status diferente de PAID/CANCELLED/EXPIRED/FAILED).
    /// Usado pela UI para controlar Imprimir/Copiar e exibir alertas.
    /// Nao depende de PixCode em memoria — le apenas do banco global.
    /// </summary>
    Task<bool> HasOpenChargeAsync(
        int? assinaturaId = null,
        CancellationToken ct = default);

    /// <summary>
    /// Retorna um dicionario <c>assinaturaId -&gt; PaymentRecord</c> com cobranca aberta
    /// (<c>cora_invoice_id</c> nao nulo e status diferente de PAID/CANCELLED/EXPIRED/FAILED)
    /// para cada assinatura da conta logada.
    /// O chamador filtra entradas com <c>CreatedAt</c> superior a 24h para decidir exibicao.
    /// </summary>
    Task<Dictionary<int, PaymentRecord>> GetOpenPaymentsByAssinaturaAsync(
        CancellationToken ct = default);

    /// <summary>
    /// Retorna historico completo de cobrancas da conta logada, incluindo pagas,
    /// canceladas, expiradas e falhas, ordenado por data desc.
    /// </summary>
    Task<List<PaymentRecord>> GetPaymentHistoryAsync(
        CancellationToken ct = default);
}
