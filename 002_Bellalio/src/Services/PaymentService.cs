/*
 * Issues Pix charges through the Cora service and settles them against the local MySQL tables
 * `pagamento` and `assinaturas`. GetOrCreateChargeAsync reuses an open, unexpired charge for the
 * same plan while Cora still returns its Pix code; otherwise it checks the profile and amount,
 * creates a Cora invoice and inserts an open row. CheckAndApplyPaymentAsync locks the account row,
 * takes the newest open payment, asks Cora for its status, then closes the row and extends the
 * subscription in one transaction before promoting the pending subscription and revalidating the
 * license. SimulatePaymentConfirmedAsync runs the same settlement without Cora, creating the row
 * if none exists. Each method opens its own connection and picks the subscription as explicit,
 * then pending, then current.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using MySqlConnector;
using Serilog;
using Bellalio.Models;
using Bellalio.Services;

namespace Bellalio.Services;

/// <summary>
/// Confirmação de pagamento na API Cora (nosso número = idPix da tabela pagamento).
/// Commit em pagamento + assinaturas ocorre antes de validar licença —
/// assim o banco fica consistente mesmo se a UI não continuar depois.
/// </summary>
public class PaymentService : IPaymentService
{
    /// <summary>Dias adicionados à vigência quando o pagamento é baixado.</summary>
    private const int RenewalDays = 30;

    /// <summary>
    /// Matched case-insensitively after trimming, so a Cora status such as " paid " counts as
    /// settled; any other status leaves the payment open.
    /// </summary>
    private static readonly HashSet<string> PaidStatuses = new(StringComparer.OrdinalIgnoreCase)
    {
        "PAID", "SETTLED", "PAYMENT_CONFIRMED", "CONFIRMED", "LIQUIDATED", "COMPLETED"
    };

    /// <summary>
    /// Gives access to the Cora API; used for creating invoices, reading their status and Pix code,
    /// and reporting the environment.
    /// </summary>
    private readonly ICoraService _coraService;
    /// <summary>
    /// Supplies the current account, the current and pending subscription ids, the account profile,
    /// subscription switching and license validation.
    /// </summary>
    private readonly IAccountService _accountService;
    /// <summary>
    /// Optional; when null, the old-log cleanup that follows a successful subscription switch is
    /// skipped.
    /// </summary>
    private readonly ILogRetentionService? _logRetentionService;

    /// <summary>
    /// Null, empty or whitespace-only statuses return false before the set lookup.
    /// </summary>
    private static bool IsPaidStatus(string? status) =>
        !string.IsNullOrWhiteSpace(status) && PaidStatuses.Contains(status.Trim());

    /// <summary>
    /// The log retention service defaults to null, so callers that omit it get settlement without
    /// log cleanup.
    /// </summary>
    public PaymentService(ICoraService coraService, IAccountService accountService,
        ILogRetentionService? logRetentionService = null)
    {
        _coraService = coraService;
        _accountService = accountService;
        _logRetentionService = logRetentionService;
    }

    /// <summary>
    /// Reutiliza cobrança Pix aberta e válida do mesmo plano ou cria nova.
    /// </summary>
    public async Task<PixChargeData> GetOrCreateChargeAsync(PlanData plano, int? assinaturaId = null,
        CancellationToken ct = default)
    {
        // Unlike the check and simulate methods, which return false, charge creation throws when
        // no account is logged in.
        if (!_accountService.HasCurrentAccount)
            throw new InvalidOperationException("Conta não autenticada.");

        var contaId = _accountService.CurrentAccountId;
        // Throws when no explicit, pending or current subscription is available, before any
        // database or Cora call.
        var targetAssinaturaId = ResolvePaymentAssinaturaId(assinaturaId);

        // Only rows for this exact plan with a due date still in the future (or none) qualify, so
        // a plan change or an expired charge falls through to creating a new one.
        var open = await FindOpenPaymentAsync(contaId, targetAssinaturaId, plano.Id, ct);
        if (open != null)
        {
            // Reutiliza a cobrança se a Cora ainda devolver o Pix copia e cola do mesmo nosso número.
            var existingInvoice = await _coraService.GetInvoiceAsync(open.IdPix, ct);
            // When Cora returns an empty Pix code, the method goes on to create a new invoice; the
            // older open row is not closed here.
            if (!string.IsNullOrEmpty(existingInvoice.PixEmv))
            {
                // The returned value comes from the plan passed in now, not from anything stored
                // on the reused row.
                return new PixChargeData
                {
                    InvoiceId = open.IdPix,
                    PixEmv = existingInvoice.PixEmv,
                    VencimentoCobranca = open.DataHoraVencimentoCobranca,
                    Reutilizada = true,
                    Valor = plano.Valor ?? 0
                };
            }
        }

        // A missing profile stops the flow before Cora is called.
        var profile = await _accountService.GetAccountProfileAsync(contaId, ct)
            ?? throw new InvalidOperationException("Cadastro da conta não encontrado.");

        // Only razão social is checked here; CNPJ and e-mail are passed to Cora as they are.
        if (string.IsNullOrWhiteSpace(profile.RazaoSocial))
            throw new InvalidOperationException("Complete o cadastro (razão social, município e UF) antes de emitir a cobrança.");

        // Converts reais to centavos with away-from-zero rounding: 49.995 becomes 4999.5 and
        // rounds to 5000; a null plan value becomes 0 and fails the minimum below.
        var amountInCentavos = (long)Math.Round((plano.Valor ?? 0m) * 100m, MidpointRounding.AwayFromZero);
        // 500 centavos is the R$ 5,00 floor named in the message; for example, 4.99 gives 499 and
        // throws.
        if (amountInCentavos < 500)
            throw new InvalidOperationException("O valor do plano deve ser de no mínimo R$ 5,00 para emitir a cobrança Pix.");

        // Data de vencimento da cobrança: dia seguinte (UTC).
        var dueDate = DateTime.UtcNow.Date.AddDays(1);

        // The description sent to Cora embeds the plan name; the due date is tomorrow at midnight
        // UTC.
        var invoice = await _coraService.CreatePixInvoiceAsync(
            profile.RazaoSocial,
            profile.Cnpj,
            profile.Email,
            amountInCentavos,
            dueDate,
            $"Assinatura Bellalio Manager - plano {plano.Nome}",
            ct);

        // An empty invoice id throws before anything is written, so no local row exists for it.
        if (string.IsNullOrEmpty(invoice.InvoiceId))
            throw new InvalidOperationException("Cobrança Pix não retornada pela Cora.");

        // Prefers the due date Cora reports and falls back to the computed tomorrow-UTC date; this
        // value is stored and later compared to UTC_TIMESTAMP().
        var vencimentoCobranca = invoice.DueDate ?? dueDate;

        // A single insert with no transaction; the row starts open ('S') and is closed only by a
        // later check or simulation.
        var connectionString = DbConnectionFactory.RequireConnectionString();
        await using var conn = new MySqlConnection(connectionString);
        await conn.OpenAsync(ct);
        // idPix stores the Cora invoice id, which CheckAndApplyPaymentAsync later sends back to
        // Cora to read the status.
        await using var cmd = new MySqlCommand(@"
            INSERT INTO pagamento (contaId, assinaturaId, planoId, idPix, aberto, dataHoraVencimentoCobranca)
            VALUES (@contaId, @assinaturaId, @planoId, @idPix, 'S', @vencimento)", conn);
        cmd.Parameters.AddWithValue("@contaId", contaId);
        cmd.Parameters.AddWithValue("@assinaturaId", targetAssinaturaId);
        cmd.Parameters.AddWithValue("@planoId", plano.Id);
        cmd.Parameters.AddWithValue("@idPix", invoice.InvoiceId);
        cmd.Parameters.AddWithValue("@vencimento", vencimentoCobranca);
        await cmd.ExecuteNonQueryAsync(ct);

        Log.Information("Cobrança Pix criada na Cora para conta {ContaId}, plano {PlanoId}: {InvoiceId}",
            contaId, plano.Id, invoice.InvoiceId);

        // PixEmv becomes an empty string when Cora returned none, so callers always receive a
        // non-null code.
        return new PixChargeData
        {
            InvoiceId = invoice.InvoiceId,
            PixEmv = invoice.PixEmv ?? string.Empty,
            VencimentoCobranca = vencimentoCobranca,
            Reutilizada = false,
            Valor = plano.Valor ?? 0
        };
    }

    /// <summary>
    /// Confirma na Cora e aplica renovação de vigência em transação SQL (UTC).
    /// Persistência e pós-commit de conta não usam ConfigureAwait(false): mantém o SynchronizationContext
    /// (UI WPF) para atualizar estado e validar licença de forma confiável após o commit.
    /// </summary>
    public async Task<bool> CheckAndApplyPaymentAsync(int? assinaturaId = null, CancellationToken ct = default)
    {
        // Returns false instead of throwing, so callers polling for payment just see "not paid".
        if (!_accountService.HasCurrentAccount) return false;

        var contaId = _accountService.CurrentAccountId;
        // Same precedence as ResolvePaymentAssinaturaId, except that a missing subscription yields
        // false rather than an exception.
        var targetAssinaturaId = assinaturaId ?? _accountService.PendingPaymentAssinaturaId ?? _accountService.CurrentAssinaturaId;
        if (!targetAssinaturaId.HasValue) return false;

        var connectionString = DbConnectionFactory.RequireConnectionString();
        await using var conn = new MySqlConnection(connectionString);
        await conn.OpenAsync(ct);

        // transacaoConcluida records that a commit or rollback has already been issued, so the
        // outer catch only rolls back a transaction still in progress.
        await using var tx = await conn.BeginTransactionAsync(ct);
        var transacaoConcluida = false;
        try
        {
            // SELECT … FOR UPDATE on the account row holds a lock until commit or rollback, so
            // concurrent checks or simulations for the same account run one after another; the
            // returned id is discarded.
            await using (var locker = new MySqlCommand(
                "SELECT id FROM conta WHERE id = @contaId FOR UPDATE", conn, tx))
            {
                locker.Parameters.AddWithValue("@contaId", contaId);
                await locker.ExecuteScalarAsync(ct);
            }

            // Nosso número (= idPix) do pagamento em aberto desta assinatura.
            int paymentId;
            string idPix;
            int planoId;
            int assinaturaDoPagamento;
            // Takes the newest open payment for the subscription whatever its plan or due date,
            // unlike FindOpenPaymentAsync.
            await using (var cmd = new MySqlCommand(@"
                SELECT id, idPix, planoId, assinaturaId
                FROM pagamento
                WHERE contaId = @contaId AND assinaturaId = @assinaturaCorrente AND aberto = 'S'
                ORDER BY id DESC LIMIT 1", conn, tx))
            {
                cmd.Parameters.AddWithValue("@contaId", contaId);
                cmd.Parameters.AddWithValue("@assinaturaCorrente", targetAssinaturaId.Value);
                await using var reader = await cmd.ExecuteReaderAsync(ct);
                // No open payment means nothing to settle; the transaction is rolled back and
                // false returned.
                if (!await reader.ReadAsync(ct))
                {
                    // The reader is closed first: the rollback cannot run on the connection while
                    // it is open.
                    await reader.DisposeAsync();
                    transacaoConcluida = true;
                    await tx.RollbackAsync(ct);
                    return false;
                }
                // The plan and subscription read here, not the arguments, drive the subscription
                // update below.
                paymentId = reader.GetInt32("id");
                idPix = reader.GetString("idPix");
                planoId = reader.GetInt32("planoId");
                assinaturaDoPagamento = reader.GetInt32("assinaturaId");
            }

            // Confirma o Pix na Cora antes de elevar vigência / acessos.
            var charge = await _coraService.GetInvoiceAsync(idPix, ct);
            // Any status outside PaidStatuses, for example "OPEN", rolls back and returns false,
            // leaving the row open for the next check.
            if (!IsPaidStatus(charge.Status))
            {
                transacaoConcluida = true;
                await tx.RollbackAsync(ct);
                return false;
            }

            // The `aberto = 'S'` condition makes closing one-shot: if another run already closed
            // the row, this update affects 0 rows.
            await using (var upd = new MySqlCommand(@"
                UPDATE pagamento SET aberto = 'N', dataBaixa = NOW()
                WHERE id = @id AND aberto = 'S'", conn, tx))
            {
                upd.Parameters.AddWithValue("@id", paymentId);
                var affected = await upd.ExecuteNonQueryAsync(ct);
                // Zero rows means the payment was settled elsewhere; the subscription is not
                // extended again, but the method still reports true.
                if (affected == 0)
                {
                    transacaoConcluida = true;
                    await tx.RollbackAsync(ct);

                    // Pagamento já baixado em outra verificação: apenas promove a pendente e revalida a licença.
                    if (_accountService.PendingPaymentAssinaturaId is { } pendingPayId && pendingPayId == assinaturaDoPagamento)
                    {
                        if (!await _accountService.SwitchCurrentSubscriptionAsync(assinaturaDoPagamento, ct))
                        {
                            Log.Warning("Pagamento já baixado, mas falha ao promover assinatura {AssinaturaId} como corrente operacional", assinaturaDoPagamento);
                        }
                        else if (_logRetentionService != null)
                        {
                            // The cleanup task is started and discarded without awaiting.
                            _ = _logRetentionService.CleanupOldLogsForCurrentAccountAsync();
                        }
                    }

                    // A license validation failure is logged and does not change the true result.
                    try
                    {
                        await _accountService.ValidateLicenseAsync(ct);
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "Pagamento já baixado; falha ao validar licença da assinatura {AssinaturaId}", assinaturaDoPagamento);
                    }

                    return true;
                }
            }

            // Extends the validity by RenewalDays: expired or null becomes now+30 days UTC,
            // otherwise the days are added to the current date, e.g. expiring in 10 days becomes
            // 40 days from now; status becomes 1 and the plan becomes the paid one.
            await using (var updA = new MySqlCommand(@"
                UPDATE assinaturas a
                SET a.planoId = @planoId,
                    a.assinaturaStatusId = 1,
                    a.dataVencimento = CASE
                        WHEN a.dataVencimento IS NULL OR a.dataVencimento <= UTC_TIMESTAMP() THEN DATE_ADD(UTC_TIMESTAMP(), INTERVAL @dias DAY)
                        ELSE DATE_ADD(a.dataVencimento, INTERVAL @dias DAY)
                    END
                WHERE a.id = @assinaturaId AND a.contaId = @contaId", conn, tx))
            {
                updA.Parameters.AddWithValue("@planoId", planoId);
                updA.Parameters.AddWithValue("@dias", RenewalDays);
                updA.Parameters.AddWithValue("@assinaturaId", assinaturaDoPagamento);
                // Filtering on contaId as well keeps the update from touching a subscription of
                // another account.
                updA.Parameters.AddWithValue("@contaId", contaId);
                var affected = await updA.ExecuteNonQueryAsync(ct);
                // No row updated rolls back the whole transaction, so the payment row goes back to
                // open as well.
                if (affected == 0)
                {
                    Log.Warning("Assinatura {AssinaturaId} não encontrada ou não pertence à conta {ContaId} durante baixa de pagamento",
                        assinaturaDoPagamento, contaId);
                    transacaoConcluida = true;
                    await tx.RollbackAsync(ct);
                    return false;
                }
                // More than one row also rolls back, undoing the payment close.
                if (affected > 1)
                {
                    Log.Warning("Inconsistência na baixa de pagamento: {Affected} assinaturas afetadas para a assinatura {AssinaturaId}.",
                        affected, assinaturaDoPagamento);
                    transacaoConcluida = true;
                    await tx.RollbackAsync(ct);
                    return false;
                }
            }

            // The commit comes before the post-commit work, so settlement persists even if
            // promotion or validation fails; the flag is set only after CommitAsync succeeds, so a
            // failing commit still reaches the rollback in the catch.
            await tx.CommitAsync(ct);
            transacaoConcluida = true;

            Log.Information("Pagamento confirmado e baixado para conta {ContaId}, assinatura {AssinaturaId}, plano {PlanoId}",
                contaId, assinaturaDoPagamento, planoId);

            // Após o commit, sem ConfigureAwait(false): mantém o SynchronizationContext (UI) ao promover e validar licença.
            try
            {
                // Errors here are logged and swallowed; the payment is already committed and the
                // method returns true.
                if (_accountService.PendingPaymentAssinaturaId is { } pendingPay2 && pendingPay2 == assinaturaDoPagamento)
                {
                    if (!await _accountService.SwitchCurrentSubscriptionAsync(assinaturaDoPagamento, ct))
                    {
                        Log.Warning("Pagamento confirmado, mas falha ao promover assinatura {AssinaturaId} como corrente operacional", assinaturaDoPagamento);
                    }
                    else if (_logRetentionService != null)
                    {
                        _ = _logRetentionService.CleanupOldLogsForCurrentAccountAsync();
                    }
                }

                try
                {
                    await _accountService.ValidateLicenseAsync(ct);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Pagamento confirmado; falha ao validar licença da assinatura {AssinaturaId}", assinaturaDoPagamento);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Exceção pós-commit ao promover ou validar assinatura {AssinaturaId} após pagamento confirmado", assinaturaDoPagamento);
            }

            return true;
        }
        catch (Exception) when (!transacaoConcluida)
        {
            transacaoConcluida = true;
            // Rollback errors are swallowed so that the original exception is the one rethrown.
            try { await tx.RollbackAsync(ct); } catch { /* ignore */ }
            throw;
        }
    }

    /// <summary>
    /// Informa se o ambiente Cora efetivo é homologação (para liberar o botão de simulação).
    /// </summary>
    public async Task<bool> IsCoraHomologacaoAsync(CancellationToken ct = default)
    {
        // Passes the Cora environment check through unchanged.
        return await _coraService.IsHomologacaoAsync(ct);
    }

    /// <summary>
    /// Simula um pagamento confirmado no Pix para a assinatura informada (cobrança pendente),
    /// baixando o pagamento e ajustando a vigência da assinatura.
    /// Destinado ao ambiente Cora de homologação.
    /// </summary>
    public async Task<bool> SimulatePaymentConfirmedAsync(PlanData plano, int? assinaturaId = null, CancellationToken ct = default)
    {
        // Same guard and subscription precedence as CheckAndApplyPaymentAsync.
        if (!_accountService.HasCurrentAccount) return false;

        var contaId = _accountService.CurrentAccountId;
        var targetAssinaturaId = assinaturaId ?? _accountService.PendingPaymentAssinaturaId ?? _accountService.CurrentAssinaturaId;
        if (!targetAssinaturaId.HasValue) return false;

        var connectionString = DbConnectionFactory.RequireConnectionString();
        await using var conn = new MySqlConnection(connectionString);
        await conn.OpenAsync(ct);

        await using var tx = await conn.BeginTransactionAsync(ct);
        var transacaoConcluida = false;
        try
        {
            // Same account-row lock as the real confirmation, so simulation and confirmation for
            // one account do not run together.
            await using (var locker = new MySqlCommand(
                "SELECT id FROM conta WHERE id = @contaId FOR UPDATE", conn, tx))
            {
                locker.Parameters.AddWithValue("@contaId", contaId);
                await locker.ExecuteScalarAsync(ct);
            }

            // Pagamento em aberto desta assinatura, se houver.
            int paymentId;
            int planoId;
            int assinaturaDoPagamento;
            // Same newest-open-payment query, without idPix since Cora is not consulted.
            await using (var cmd = new MySqlCommand(@"
                SELECT id, planoId, assinaturaId
                FROM pagamento
                WHERE contaId = @contaId AND assinaturaId = @assinaturaCorrente AND aberto = 'S'
                ORDER BY id DESC LIMIT 1", conn, tx))
            {
                cmd.Parameters.AddWithValue("@contaId", contaId);
                cmd.Parameters.AddWithValue("@assinaturaCorrente", targetAssinaturaId.Value);
                await using var reader = await cmd.ExecuteReaderAsync(ct);
                // When no open row exists, paymentId 0 marks that case, and the plan argument and
                // target subscription stand in for the row's values.
                if (await reader.ReadAsync(ct))
                {
                    paymentId = reader.GetInt32("id");
                    planoId = reader.GetInt32("planoId");
                    assinaturaDoPagamento = reader.GetInt32("assinaturaId");
                }
                else
                {
                    paymentId = 0;
                    planoId = plano.Id;
                    assinaturaDoPagamento = targetAssinaturaId.Value;
                }
            }

            // A row is inserted only in the no-row case; an existing open payment is settled as it
            // is.
            if (paymentId == 0)
            {
                // Cria o registro e o baixa na mesma transação (nunca fica em aberto para a Cora).
                await using (var insert = new MySqlCommand(@"
                    INSERT INTO pagamento (contaId, assinaturaId, planoId, idPix, aberto, dataHoraVencimentoCobranca)
                    VALUES (@contaId, @assinaturaId, @planoId, @idPix, 'S', @vencimento);
                    SELECT LAST_INSERT_ID();", conn, tx))
                {
                    // The batch runs the INSERT and then SELECT LAST_INSERT_ID() on the same
                    // connection, so ExecuteScalar returns the new row's id.
                    insert.Parameters.AddWithValue("@contaId", contaId);
                    insert.Parameters.AddWithValue("@assinaturaId", assinaturaDoPagamento);
                    insert.Parameters.AddWithValue("@planoId", planoId);
                    // The "N" GUID format gives 32 hex digits without dashes, making each
                    // simulated idPix unique and easy to tell apart by its prefix.
                    insert.Parameters.AddWithValue("@idPix", $"SIMULACAO-HOMOLOG-{Guid.NewGuid():N}");
                    // Due tomorrow at midnight UTC, matching the real charge path.
                    insert.Parameters.AddWithValue("@vencimento", DateTime.UtcNow.Date.AddDays(1));
                    var result = await insert.ExecuteScalarAsync(ct);
                    paymentId = Convert.ToInt32(result);
                }
            }

            // Closes either the found open row or the one just inserted as open.
            await using (var upd = new MySqlCommand(@"
                UPDATE pagamento SET aberto = 'N', dataBaixa = NOW()
                WHERE id = @id AND aberto = 'S'", conn, tx))
            {
                upd.Parameters.AddWithValue("@id", paymentId);
                var affected = await upd.ExecuteNonQueryAsync(ct);
                // Zero rows means another run closed it; the simulation rolls back but still
                // promotes and revalidates, returning true.
                if (affected == 0)
                {
                    transacaoConcluida = true;
                    await tx.RollbackAsync(ct);
                    await PromotePendingIfMatchAsync(assinaturaDoPagamento, ct);
                    return true;
                }
            }

            // Promove apenas assinaturas desta conta (proteção de isolamento por tenant).
            await using (var updA = new MySqlCommand(@"
                UPDATE assinaturas a
                SET a.planoId = @planoId,
                    a.assinaturaStatusId = 1,
                    a.dataVencimento = CASE
                        WHEN a.dataVencimento IS NULL OR a.dataVencimento <= UTC_TIMESTAMP() THEN DATE_ADD(UTC_TIMESTAMP(), INTERVAL @dias DAY)
                        ELSE DATE_ADD(a.dataVencimento, INTERVAL @dias DAY)
                    END
                WHERE a.id = @assinaturaId AND a.contaId = @contaId", conn, tx))
            {
                // Same renewal arithmetic and account filter as the real confirmation.
                updA.Parameters.AddWithValue("@planoId", planoId);
                updA.Parameters.AddWithValue("@dias", RenewalDays);
                updA.Parameters.AddWithValue("@assinaturaId", assinaturaDoPagamento);
                updA.Parameters.AddWithValue("@contaId", contaId);
                var affected = await updA.ExecuteNonQueryAsync(ct);
                // Any count other than exactly one, whether zero or several, rolls back both the
                // insert and the close.
                if (affected != 1)
                {
                    Log.Warning("Simulação de pagamento: {Affected} assinaturas afetadas para {AssinaturaId}", affected, assinaturaDoPagamento);
                    transacaoConcluida = true;
                    await tx.RollbackAsync(ct);
                    return false;
                }
            }

            // As in the real path, the flag is set only after a successful commit.
            await tx.CommitAsync(ct);
            transacaoConcluida = true;

            Log.Information("Pagamento simulado (homologação) baixado para conta {ContaId}, assinatura {AssinaturaId}, plano {PlanoId}",
                contaId, assinaturaDoPagamento, planoId);

            // Aplicação local da pendente antes de revalidar a licença.
            await PromotePendingIfMatchAsync(assinaturaDoPagamento, ct);
            // True even if promotion or license validation failed, since those errors are only
            // logged.
            return true;
        }
        catch (Exception) when (!transacaoConcluida)
        {
            transacaoConcluida = true;
            try { await tx.RollbackAsync(ct); } catch { /* ignore */ }
            throw;
        }
    }

    /// <summary>
    /// Promove a pendente como corrente e revalida a licença — usado após a baixa de um pagamento confirmado.
    /// Exceções são registradas mas NÃO propagadas: a confirmação do pagamento não deve ser desfeita.
    /// </summary>
    private async Task PromotePendingIfMatchAsync(int assinaturaIdAlvo, CancellationToken ct)
    {
        // Runs after the commit or after a rollback of already-settled work; any exception is
        // logged and swallowed so the settled result stands.
        try
        {
            // Only promotes when a pending subscription exists and equals the settled one;
            // otherwise just the license is revalidated.
            if (_accountService.PendingPaymentAssinaturaId is { } pendingIdSim
                && pendingIdSim == assinaturaIdAlvo)
            {
                if (!await _accountService.SwitchCurrentSubscriptionAsync(assinaturaIdAlvo, ct))
                {
                    Log.Warning("Pagamento confirmado, mas falha ao promover assinatura {AssinaturaId} como corrente operacional", assinaturaIdAlvo);
                }
                else if (_logRetentionService != null)
                {
                    // Cleanup is started without awaiting, only after a successful switch.
                    _ = _logRetentionService.CleanupOldLogsForCurrentAccountAsync();
                }
            }

            try
            {
                // Validation runs in every case, promotion or not, with its own catch so a failure
                // logs a warning instead of the outer error.
                await _accountService.ValidateLicenseAsync(ct);
            }
            catch (Exception valEx)
            {
                Log.Warning(valEx, "Pagamento confirmado; falha ao validar licença da assinatura {AssinaturaId}", assinaturaIdAlvo);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Exceção pós-commit ao promover ou validar assinatura {AssinaturaId} após pagamento confirmado", assinaturaIdAlvo);
        }
    }

    /// <summary>
    /// Verifica se existe cobrança em aberto e não vencida para a assinatura.
    /// </summary>
    public async Task<bool> HasOpenChargeAsync(int? assinaturaId = null, CancellationToken ct = default)
    {
        // No account or no resolvable subscription both read as "no open charge".
        if (!_accountService.HasCurrentAccount) return false;

        var targetAssinaturaId = assinaturaId ?? _accountService.PendingPaymentAssinaturaId ?? _accountService.CurrentAssinaturaId;
        if (!targetAssinaturaId.HasValue) return false;

        var connectionString = DbConnectionFactory.RequireConnectionString();
        await using var conn = new MySqlConnection(connectionString);
        await conn.OpenAsync(ct);
        // A null due date counts as not expired; otherwise the stored UTC due date must be after
        // UTC_TIMESTAMP().
        await using var cmd = new MySqlCommand(
            "SELECT COUNT(*) FROM pagamento WHERE contaId = @contaId AND assinaturaId = @assinaturaId AND aberto = 'S' " +
            "AND (dataHoraVencimentoCobranca IS NULL OR dataHoraVencimentoCobranca > UTC_TIMESTAMP())", conn);
        cmd.Parameters.AddWithValue("@contaId", _accountService.CurrentAccountId);
        cmd.Parameters.AddWithValue("@assinaturaId", targetAssinaturaId.Value);
        var result = await cmd.ExecuteScalarAsync(ct);
        // COUNT(*) returns a numeric value that is converted; any positive count means true.
        return Convert.ToInt32(result) > 0;
    }

    /// <summary>
    /// Retorna o histórico de pagamentos da conta (da assinatura pendente ou corrente).
    /// </summary>
    public async Task<List<PaymentRecord>> GetPaymentHistoryAsync(CancellationToken ct = default)
    {
        // Returns an empty list instead of throwing when there is no account or subscription.
        if (!_accountService.HasCurrentAccount)
            return new List<PaymentRecord>();

        // No explicit subscription parameter here; pending wins over current.
        var targetAssinaturaId = _accountService.PendingPaymentAssinaturaId ?? _accountService.CurrentAssinaturaId;
        if (!targetAssinaturaId.HasValue)
            return new List<PaymentRecord>();

        var connectionString = DbConnectionFactory.RequireConnectionString();
        await using var conn = new MySqlConnection(connectionString);
        await conn.OpenAsync(ct);
        // LEFT JOIN keeps payments whose plan row is missing; name and price come from the plan
        // table as it is now, and rows are newest first.
        await using var cmd = new MySqlCommand(@"
            SELECT p.id, p.create_at, p.planoId, pl.plano AS planoNome, pl.valor AS planoValor,
                   p.idPix, p.aberto, p.dataBaixa, p.dataHoraVencimentoCobranca
            FROM pagamento p
            LEFT JOIN plano pl ON pl.id = p.planoId
            WHERE p.contaId = @contaId AND p.assinaturaId = @assinaturaId
            ORDER BY p.id DESC", conn);
        cmd.Parameters.AddWithValue("@contaId", _accountService.CurrentAccountId);
        cmd.Parameters.AddWithValue("@assinaturaId", targetAssinaturaId.Value);
        var list = new List<PaymentRecord>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // A missing plan yields a null name and a 0 price.
            list.Add(new PaymentRecord
            {
                Id = reader.GetInt32("id"),
                CreateAt = reader.GetDateTime("create_at"),
                PlanoId = reader.GetInt32("planoId"),
                PlanoNome = reader.IsDBNull(reader.GetOrdinal("planoNome")) ? null : reader.GetString("planoNome"),
                PlanoValor = reader.IsDBNull(reader.GetOrdinal("planoValor")) ? 0m : reader.GetDecimal("planoValor"),
                IdPix = reader.GetString("idPix"),
                Aberto = reader.GetString("aberto") == "S",
                DataBaixa = reader.IsDBNull(reader.GetOrdinal("dataBaixa")) ? null : reader.GetDateTime("dataBaixa"),
                DataHoraVencimentoCobranca = reader.IsDBNull(reader.GetOrdinal("dataHoraVencimentoCobranca")) ? null : reader.GetDateTime("dataHoraVencimentoCobranca")
            });
        }
        return list;
    }

    /// <summary>
    /// Chaves: assinaturaId; valor: cobrança em aberto (idPix = nosso número Cora).
    /// </summary>
    public async Task<Dictionary<int, PaymentRecord>> GetOpenPaymentsByAssinaturaAsync(CancellationToken ct = default)
    {
        // Keyed by subscription id; empty when no account is logged in.
        var result = new Dictionary<int, PaymentRecord>();
        if (!_accountService.HasCurrentAccount)
            return result;

        var connectionString = DbConnectionFactory.RequireConnectionString();
        await using var conn = new MySqlConnection(connectionString);
        await conn.OpenAsync(ct);

        // Covers every subscription of the account and, unlike HasOpenChargeAsync, applies no
        // due-date filter, so expired open charges are included.
        await using var cmd = new MySqlCommand(@"
            SELECT id, assinaturaId, create_at, planoId, idPix, aberto, dataBaixa, dataHoraVencimentoCobranca
            FROM pagamento
            WHERE contaId = @contaId AND aberto = 'S'
            ORDER BY id DESC", conn);
        cmd.Parameters.AddWithValue("@contaId", _accountService.CurrentAccountId);

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            var assinaturaId = reader.GetInt32("assinaturaId");
            // Rows come newest first, so the first seen per subscription wins: ids 12 and 9 for
            // subscription 5 keep 12.
            if (!result.ContainsKey(assinaturaId))
            {
                // Plan name and price are not filled here.
                result[assinaturaId] = new PaymentRecord
                {
                    Id = reader.GetInt32("id"),
                    CreateAt = reader.GetDateTime("create_at"),
                    PlanoId = reader.GetInt32("planoId"),
                    IdPix = reader.GetString("idPix"),
                    Aberto = true,
                    DataBaixa = reader.IsDBNull(reader.GetOrdinal("dataBaixa")) ? null : reader.GetDateTime("dataBaixa"),
                    DataHoraVencimentoCobranca = reader.IsDBNull(reader.GetOrdinal("dataHoraVencimentoCobranca")) ? null : reader.GetDateTime("dataHoraVencimentoCobranca")
                };
            }
        }
        return result;
    }

    /// <summary>
    /// Resolve a assinatura do pagamento: explícita, depois pendente (troca de plano), depois a corrente.
    /// </summary>
    private int ResolvePaymentAssinaturaId(int? assinaturaId)
    {
        // An explicit id is used even if it differs from the pending or current subscription.
        if (assinaturaId.HasValue)
            return assinaturaId.Value;

        // Baixa e cobrança são por assinatura; "paga corrente" promove após validar o pagamento.
        if (_accountService.PendingPaymentAssinaturaId is { } pendingPay)
            return pendingPay;

        // Throws when neither pending nor current exists, which stops GetOrCreateChargeAsync
        // before Cora is called.
        if (!_accountService.CurrentAssinaturaId.HasValue)
            throw new InvalidOperationException("Assinatura não disponível para gerar cobrança.");

        return _accountService.CurrentAssinaturaId.Value;
    }

    /// <summary>
    /// Opens its own connection; returns the newest open, unexpired charge for the exact account,
    /// subscription and plan.
    /// </summary>
    private static async Task<PaymentRecord?> FindOpenPaymentAsync(
        int contaId, int assinaturaId, int planoId, CancellationToken ct)
    {
        var connectionString = DbConnectionFactory.RequireConnectionString();
        await using var conn = new MySqlConnection(connectionString);
        await conn.OpenAsync(ct);
        await using var cmd = new MySqlCommand(@"
            SELECT id, create_at, planoId, idPix, aberto, dataBaixa, dataHoraVencimentoCobranca
            FROM pagamento
            WHERE contaId = @contaId AND assinaturaId = @assinaturaId AND planoId = @planoId AND aberto = 'S'
                  AND (dataHoraVencimentoCobranca IS NULL OR dataHoraVencimentoCobranca > UTC_TIMESTAMP())
            ORDER BY id DESC LIMIT 1", conn);
        cmd.Parameters.AddWithValue("@contaId", contaId);
        cmd.Parameters.AddWithValue("@assinaturaId", assinaturaId);
        cmd.Parameters.AddWithValue("@planoId", planoId);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        // Null means no reusable charge, and the caller goes on to create a new one.
        if (!await reader.ReadAsync(ct)) return null;
        return new PaymentRecord
        {
            Id = reader.GetInt32("id"),
            CreateAt = reader.GetDateTime("create_at"),
            PlanoId = reader.GetInt32("planoId"),
            IdPix = reader.GetString("idPix"),
            Aberto = true,
            DataBaixa = reader.IsDBNull(reader.GetOrdinal("dataBaixa")) ? null : reader.GetDateTime("dataBaixa"),
            DataHoraVencimentoCobranca = reader.IsDBNull(reader.GetOrdinal("dataHoraVencimentoCobranca")) ? null : reader.GetDateTime("dataHoraVencimentoCobranca")
        };
    }
}
