/*
 * Exercises AccountService against MariaDB through the TestAccounts helpers, with a fresh account
 * (its own CNPJ, e-mail, password and computer id) made for each test. The tests cover the sign-up
 * defaults, login, refusal of a CNPJ or e-mail already in use, switching subscriptions, the plan's
 * send quota and an expired subscription. Where a case needs another plan or due date, the test
 * rewrites the assinaturas row directly with TestDatabase.Scalar, and the service sees the change
 * on its next query.
 */
using Bellalio.Helpers;
using Xunit;

namespace Bellalio.Tests;

/// <summary>Accounts, the licence check and the send quota through AccountService and MariaDB.</summary>
public class AccountServiceTests
{
    [Fact]
    public async Task NewAccountGetsThreeDayDemoAndLogsInWithALicence()
    {
        var t = await TestAccounts.CreateAsync();
        Assert.Equal("DEMONSTRACAO", t.Account.PlanoNome);
        // Only the date parts are compared, because creation and the assert run at different times
        // of day; an account made on day D must fall due on D+3.
        Assert.Equal(DateTime.UtcNow.AddDays(3).Date, t.Account.DataVencimento!.Value.Date);

        // LogInAsync returns a new session for the account, which picks the account's one
        // subscription as current without being asked.
        var session = await TestAccounts.LogInAsync(t.Email, t.Password, t.ComputerId);
        Assert.NotNull(session);
        Assert.Equal(t.AssinaturaId, session!.CurrentAssinaturaId);
        Assert.True(await session.ValidateLicenseAsync());
    }

    [Fact]
    public async Task WrongPasswordAndUsedCnpjOrEmailAreRefused()
    {
        var t = await TestAccounts.CreateAsync();
        // Adding one character to the password makes login return null rather than throw.
        Assert.Null(await TestAccounts.LogInAsync(t.Email, t.Password + "x", t.ComputerId));

        var hash = PasswordHelper.HashPassword("Outra@Senha1");
        var computer = Guid.NewGuid().ToString();
        // Each refusal follows the matching Exists check, so the value is shown to be taken before
        // CreateAccountAsync is tried. Here the e-mail is a fresh GUID, so only the CNPJ collides,
        // and the refusal comes back as null.
        Assert.True(await t.Service.CnpjExistsAsync(t.Cnpj));
        Assert.Null(await t.Service.CreateAccountAsync(t.Cnpj, "OUTRA", "OUTRA", null,
            $"o{Guid.NewGuid():N}@teste.local", "11987654321", hash, computer, null));
        Assert.True(await t.Service.EmailExistsAsync(t.Email));
        // This time the CNPJ is new and only the e-mail is reused, which isolates the e-mail
        // check.
        Assert.Null(await t.Service.CreateAccountAsync(TestAccounts.NewCnpj(), "OUTRA", "OUTRA", null,
            t.Email, "11987654321", hash, computer, null));
    }

    [Fact]
    public async Task SwitchingToAnotherAccountsSubscriptionIsRefused()
    {
        var a = await TestAccounts.CreateAsync();
        var b = await TestAccounts.CreateAsync();
        // b's subscription belongs to another account, so the switch returns false and a's current
        // subscription stays unchanged. Switching to a's own subscription returns true.
        Assert.False(await a.Service.SwitchCurrentSubscriptionAsync(b.AssinaturaId));
        Assert.Equal(a.AssinaturaId, a.Service.CurrentAssinaturaId);
        Assert.True(await a.Service.SwitchCurrentSubscriptionAsync(a.AssinaturaId));
    }

    [Fact]
    public async Task SendQuotaReservesUpToThePlanLimitAndRefusesPastIt()
    {
        var t = await TestAccounts.CreateAsync();
        // A listed-nowhere test plan with a limit of 2 (made once, reused by later runs).
        var plano = Convert.ToInt32(TestDatabase.Scalar("SELECT MIN(id) FROM plano WHERE plano = @plano", ("@plano", "TESTE COTA 2")) is int id ? id
            : TestDatabase.Scalar("INSERT INTO plano (plano, limiteEnvio, disponivel) VALUES (@plano, 2, 'N'); SELECT LAST_INSERT_ID();", ("@plano", "TESTE COTA 2")));
        // Pointing the subscription at the limit-2 plan makes the quota check read 2 for this
        // account.
        TestDatabase.Scalar("UPDATE assinaturas SET planoId = @plano WHERE id = @id", ("@plano", plano), ("@id", t.AssinaturaId));

        // Every call passes the same arguments, so only the count already reserved decides the
        // outcome: the first two calls return an id and the third returns null.
        Task<int?> Reserve() => t.Service.TryReserveSendSlotAsync(t.ContaId, t.AssinaturaId, 1, 1, "inst", "Fulano", "11987654321", null, 0);
        Assert.NotNull(await Reserve());
        Assert.NotNull(await Reserve());
        Assert.Null(await Reserve());
    }

    [Fact]
    public async Task ExpiredSubscriptionFailsTheLicenceCheckAndReservesNothing()
    {
        var t = await TestAccounts.CreateAsync();
        // A due date one day in the past is enough to make the subscription expired.
        TestDatabase.Scalar("UPDATE assinaturas SET dataVencimento = @venc WHERE id = @id",
            ("@venc", DateTime.UtcNow.AddDays(-1)), ("@id", t.AssinaturaId));

        var session = await TestAccounts.LogInAsync(t.Email, t.Password, t.ComputerId);
        // Login still selects the expired subscription as current. The licence check then fails,
        // and a reservation throws InvalidOperationException instead of returning null as the
        // over-quota case does.
        Assert.Equal(t.AssinaturaId, session!.CurrentAssinaturaId);
        Assert.False(await session.ValidateLicenseAsync());
        Assert.False(session.HasActiveSubscription);
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            session.TryReserveSendSlotAsync(t.ContaId, t.AssinaturaId, 1, 1, "inst", "Fulano", "11987654321", null, 0));
    }
}
