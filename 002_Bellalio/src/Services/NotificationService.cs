/*
 * Rebuilds the in-app notification list from two checks: a subscription expiring within three
 * days, and a release in the database that is newer than the version built into the app.
 * RefreshAsync collects candidates into a fresh list, then ApplyNotifications swaps the whole
 * observable collection, dispatching to the WPF UI thread when one exists and the caller is not on
 * it. The version check reads the account's versaoId from the conta table and loads that row
 * through the repository. It then looks up the embedded version's row by its versaoA text and
 * compares parsed versions, then creation dates or ids. A failed version check only drops that
 * notification; any other failure in RefreshAsync is logged and leaves the current list as it was.
 */
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Threading;
using Bellalio.Models;
using MySqlConnector;
using Serilog;

namespace Bellalio.Services;

/// <summary>
/// Centraliza avisos do canal de notificações do aplicativo.
/// </summary>
public class NotificationService : INotificationService
{
    /// <summary>
    /// Fixed ids and action keys stamped on the two notifications built here; they are public so
    /// callers can match a notification's kind or action.
    /// </summary>
    public const string SubscriptionExpirationId = "assinatura-vencimento";
    public const string NewVersionId = "nova-versao";

    public const string ActionRenew = "renovar";
    public const string ActionUpdate = "atualizar";

    private readonly IAccountService _accountService;
    private readonly IVersaoRepository _versaoRepository;

    /// <summary>
    /// Only ApplyNotifications changes it, clearing and refilling it in one pass, on the UI thread
    /// when one is reachable.
    /// </summary>
    public ObservableCollection<AppNotification> Notifications { get; } = new();

    public int Count => Notifications.Count;

    public bool HasNotifications => Notifications.Count > 0;

    public NotificationService(IAccountService accountService, IVersaoRepository versaoRepository)
    {
        _accountService = accountService;
        _versaoRepository = versaoRepository;
    }

    /// <summary>
    /// The subscription check runs first, so when both apply the expiration notification comes
    /// before the new-version one. The version path catches its own errors; anything reaching the
    /// outer catch skips ApplyNotifications, so the previous list stays visible.
    /// </summary>
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        try
        {
            var items = new List<AppNotification>();

            BuildSubscriptionExpirationNotification(items);
            await BuildNewVersionNotificationAsync(items, ct);

            ApplyNotifications(items);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Falha ao atualizar notificações");
        }
    }

    public void Clear()
    {
        // Clearing goes through the same dispatch path as a refresh, with an empty list.
        ApplyNotifications([]);
    }

    private void ApplyNotifications(List<AppNotification> items)
    {
        // A local function capturing items, so the same body can run on the dispatcher or inline.
        void Replace()
        {
            Notifications.Clear();
            foreach (var item in items)
                Notifications.Add(item);
        }

        bool invoked;
        // InvokeOnUiThread is marked NoInlining, so the WPF types it touches are resolved only
        // when it is JIT-compiled for this call. A missing WPF assembly therefore shows up here as
        // FileNotFoundException and falls back to an inline replace.
        try
        {
            invoked = InvokeOnUiThread(Replace);
        }
        catch (FileNotFoundException)
        {
            // A process without WPF has no Application either.
            invoked = false;
        }

        // Inline replacement covers no Application, a caller already on the UI thread, or no WPF
        // at all.
        if (!invoked)
            Replace();
    }

    /// <summary>
    /// False when no Application runs or the caller is already on its thread.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool InvokeOnUiThread(Action action)
    {
        // Invoke is synchronous, so the collection is fully replaced before ApplyNotifications
        // returns on either path.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess())
            return false;

        dispatcher.Invoke(action);
        return true;
    }

    private void BuildSubscriptionExpirationNotification(List<AppNotification> items)
    {
        var expiration = _accountService.CurrentExpiration;
        if (expiration == null || !_accountService.HasActiveSubscription)
            return;

        // Counts whole days between today's UTC date and the expiration date. For example, an
        // expiration on the 12th seen on the 9th gives 3 and still notifies, while the 13th gives
        // 4 and returns.
        var daysUntilExpiration = (expiration.Value.Date - DateTime.UtcNow.Date).Days;
        if (daysUntilExpiration > 3)
            return;

        // Zero and negative counts, meaning the date is today or already past, both use the
        // "today" text.
        var vencimento = daysUntilExpiration <= 0
            ? "Sua assinatura vence hoje"
            : $"Sua assinatura vence em {daysUntilExpiration} dias";

        items.Add(new AppNotification
        {
            Id = SubscriptionExpirationId,
            Title = "Vencimento da assinatura",
            Message = vencimento,
            Kind = AppNotificationKind.SubscriptionExpiration,
            ActionKey = ActionRenew
        });
    }

    private async Task BuildNewVersionNotificationAsync(List<AppNotification> items, CancellationToken ct)
    {
        // Without an account or with a non-positive id there is nothing to look up.
        if (!_accountService.HasCurrentAccount)
            return;

        var contaId = _accountService.CurrentAccountId;
        if (contaId <= 0)
            return;

        try
        {
            // A null result covers a missing connection string, a missing or soft-deleted account,
            // and a NULL versaoId.
            var contaVersaoId = await GetContaVersaoIdAsync(contaId, ct);
            if (!contaVersaoId.HasValue)
            {
                Log.Information("Notificação de versão: conta {ContaId} sem versaoId", contaId);
                return;
            }

            // When no row comes back, versaoBanco is null and versaoNoBanco is null, so both rules
            // stay false and the method returns before building a notification.
            var versaoNoBanco = await _versaoRepository.GetByIdAsync(contaVersaoId.Value, ct);
            var versaoBanco = versaoNoBanco?.VersaoA;
            var createAtBanco = versaoNoBanco?.CreateAt;
            var idBanco = versaoNoBanco?.Id ?? contaVersaoId.Value;
            var embarcada = Helpers.ReleaseVersionInfo.VersaoA;

            if (string.IsNullOrWhiteSpace(embarcada))
            {
                Log.Warning("Versão embarcada (VersaoA) vazia; notificação de nova versão ignorada");
                return;
            }

            // Rule A compares numerically after normalising. For example, embedded "2" becomes 2.0
            // and database "2.1" parses as 2.1, so 2.1 > 2.0 sets it. Text that cannot be parsed
            // on either side leaves it false.
            var ruleA = false;
            if (!string.IsNullOrWhiteSpace(versaoBanco) &&
                Version.TryParse(NormalizeVersion(embarcada), out var embarcadaVersion) &&
                Version.TryParse(NormalizeVersion(versaoBanco), out var bancoVersion))
            {
                ruleA = bancoVersion > embarcadaVersion;
            }

            var ruleB = false;
            DateTime? createAtEmbarcada = null;
            int? idEmbarcada = null;

            // The newest row whose versaoA equals the embedded text; null when there is none or
            // the query failed.
            var versaoEmbarcada = await GetVersaoByVersaoAAsync(embarcada, ct);
            if (versaoEmbarcada != null)
            {
                createAtEmbarcada = versaoEmbarcada.CreateAt;
                idEmbarcada = versaoEmbarcada.Id;
            }

            // Rule B is set when the account's release row is a different row with a later
            // create_at. Otherwise it is set when that row has a higher id than the embedded
            // release's row. For example, idBanco 12 against idEmbarcada 9 sets it through the id
            // branch when the dates do not decide.
            if (versaoNoBanco != null)
            {
                if (createAtBanco.HasValue &&
                    createAtEmbarcada.HasValue &&
                    createAtBanco.Value > createAtEmbarcada.Value &&
                    idBanco != idEmbarcada)
                {
                    ruleB = true;
                }
                else if (idEmbarcada.HasValue && idBanco > idEmbarcada.Value && idBanco != idEmbarcada.Value)
                {
                    ruleB = true;
                }
            }

            Log.Information(
                "Notificação de versão: conta={ContaId} versaoId={VersaoId} idBanco={IdBanco} versaoABanco={VersaoABanco} createAtBanco={CreateAtBanco} embarcada={Embarcada} idEmbarcada={IdEmbarcada} createAtEmbarcada={CreateAtEmbarcada} ruleA={RuleA} ruleB={RuleB}",
                contaId,
                contaVersaoId,
                idBanco,
                versaoBanco,
                createAtBanco,
                embarcada,
                idEmbarcada,
                createAtEmbarcada,
                ruleA,
                ruleB);

            if (!ruleA && !ruleB)
                return;

            // The displayed version prefers the database version string, then its create_at as
            // yyyy-MM-dd, then its id.
            var versaoDisponivel = !string.IsNullOrWhiteSpace(versaoBanco)
                ? FormatVersionText(versaoBanco)
                : createAtBanco.HasValue
                    ? createAtBanco.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                    : idBanco.ToString(CultureInfo.InvariantCulture);

            // When only rule B fired and versaoBanco is null, FormatVersionText returns empty, so
            // TargetVersion is an empty string.
            items.Add(new AppNotification
            {
                Id = NewVersionId,
                Title = "Nova versão do sistema",
                Message = $"Está disponível a versão {versaoDisponivel}. Você está usando a versão {FormatVersionText(embarcada)}.",
                Kind = AppNotificationKind.NewVersion,
                ActionKey = ActionUpdate,
                CurrentVersion = FormatVersionText(embarcada),
                TargetVersion = FormatVersionText(versaoBanco!)
            });
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Falha ao verificar nova versão para notificação");
        }
    }

    /// <summary>
    /// Opens its own connection for each call. ORDER BY create_at DESC LIMIT 1 picks the latest row
    /// when several share a versaoA. NULL columns map to 0, null or DateTime.MinValue. Any failure,
    /// cancellation included, is logged and returns null.
    /// </summary>
    private async Task<VersaoRecord?> GetVersaoByVersaoAAsync(string versaoA, CancellationToken ct)
    {
        try
        {
            var connectionString = DbConnectionFactory.RequireConnectionString();
            await using var conn = new MySqlConnection(connectionString);
            await conn.OpenAsync(ct);

            const string sql = @"
                SELECT id, versaoA, versaoB, create_at
                  FROM versao
                  WHERE versaoA = @versaoA
                  ORDER BY create_at DESC
                  LIMIT 1";

            await using var cmd = new MySqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@versaoA", versaoA);
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            if (!await reader.ReadAsync(ct))
                return null;

            return new VersaoRecord
            {
                Id = reader.IsDBNull(reader.GetOrdinal("id")) ? 0 : Convert.ToInt32(reader.GetValue(reader.GetOrdinal("id"))),
                VersaoA = reader.IsDBNull(reader.GetOrdinal("versaoA")) ? null : Convert.ToString(reader.GetValue(reader.GetOrdinal("versaoA"))),
                VersaoB = reader.IsDBNull(reader.GetOrdinal("versaoB")) ? null : Convert.ToString(reader.GetValue(reader.GetOrdinal("versaoB"))),
                CreateAt = reader.IsDBNull(reader.GetOrdinal("create_at")) ? DateTime.MinValue : reader.GetDateTime(reader.GetOrdinal("create_at"))
            };
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Falha ao carregar versao por versaoA={VersaoA}", versaoA);
            return null;
        }
    }

    /// <summary>
    /// Returns null if RequireConnectionString throws InvalidOperationException or yields blank
    /// text, or if no matching row or versaoId exists. Connection and query errors propagate to the
    /// caller's catch.
    /// </summary>
    private static async Task<int?> GetContaVersaoIdAsync(int contaId, CancellationToken ct)
    {
        string connectionString;
        try
        {
            connectionString = DbConnectionFactory.RequireConnectionString();
        }
        catch (InvalidOperationException)
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(connectionString))
            return null;

        await using var conn = new MySqlConnection(connectionString);
        await conn.OpenAsync(ct);

        const string sql = @"SELECT versaoId FROM conta
              WHERE id = @contaId AND delete_at IS NULL
              LIMIT 1";

        await using var cmd = new MySqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@contaId", contaId);
        var result = await cmd.ExecuteScalarAsync(ct);

        return result is null or DBNull ? null : Convert.ToInt32(result);
    }

    /// <summary>
    /// Version.TryParse needs at least major.minor, so a bare number gets ".0". For example, " 7 "
    /// becomes "7.0", while "1.2.3" passes through trimmed.
    /// </summary>
    private static string NormalizeVersion(string version)
    {
        var normalized = version.Trim();
        return normalized.Contains('.') ? normalized : $"{normalized}.0";
    }

    /// <summary>
    /// Trims the text and turns commas into dots for display, so "1,4" becomes "1.4"; null or blank
    /// input gives an empty string.
    /// </summary>
    private static string FormatVersionText(string version)
    {
        if (string.IsNullOrWhiteSpace(version))
            return string.Empty;

        return version.Trim().Replace(',', '.');
    }
}
