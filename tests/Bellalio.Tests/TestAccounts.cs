using Bellalio.Helpers;
using Bellalio.Models;
using Bellalio.Services;

namespace Bellalio.Tests;

/// <summary>A fresh account, signed in on its own AccountService with its 3-day DEMONSTRACAO subscription.</summary>
internal sealed record TestAccount(IAccountService Service, AccountData Account, string Cnpj, string Email, string Password, string ComputerId)
{
    public int ContaId => Account.Id;
    public int AssinaturaId => Account.AssinaturaId!.Value;
}

/// <summary>
/// Creates accounts the way the registration screen does (LoginViewModel: hashed password, computer
/// identity, CreateAccountAsync, SetCurrentAccountAsync) and signs in the way its login does, with
/// unique CNPJ, e-mail and fone so that runs never collide.
/// </summary>
internal static class TestAccounts
{
    public const string DefaultPassword = "Senha@Teste1";

    public static async Task<TestAccount> CreateAsync(string password = DefaultPassword)
    {
        TestDatabase.Use();
        IAccountService service = new AccountService();
        var cnpj = NewCnpj();
        var email = $"t{Guid.NewGuid():N}@teste.local";
        var computerId = Guid.NewGuid().ToString();
        var account = await service.CreateAccountAsync(cnpj, "EMPRESA TESTE LTDA", "EMPRESA TESTE", null, email,
            "11" + Random.Shared.NextInt64(900000000, 999999999), PasswordHelper.HashPassword(password), computerId, "TESTE-PC")
            ?? throw new InvalidOperationException("CreateAccountAsync returned null");
        await service.SetCurrentAccountAsync(account);
        return new TestAccount(service, account, cnpj, email, password, computerId);
    }

    /// <summary>
    /// The login screen's path: AuthenticateAsync, SetCurrentAccountAsync, then the single valid
    /// subscription (SubscriptionAccessService) made current. Null when the credentials are refused.
    /// </summary>
    public static async Task<IAccountService?> LogInAsync(string email, string password, string computerId)
    {
        TestDatabase.Use();
        IAccountService service = new AccountService();
        var account = await service.AuthenticateAsync(email, password, computerId);
        if (account == null)
            return null;
        await service.SetCurrentAccountAsync(account);
        var access = new SubscriptionAccessService();
        var valid = (await access.GetSubscriptionsAsync(account.Id)).Where(access.IsSubscriptionValid).ToList();
        if (valid.Count == 1 && !await service.SwitchCurrentSubscriptionAsync(valid[0].AssinaturaId))
            throw new InvalidOperationException("SwitchCurrentSubscriptionAsync refused the account's own subscription");
        return service;
    }

    /// <summary>A random 12-digit base with the check digits CnpjValidator accepts.</summary>
    public static string NewCnpj()
    {
        var root = Random.Shared.NextInt64(100000000000, 999999999999).ToString();
        for (var check = 0; check < 100; check++)
            if (CnpjValidator.IsValid(root + check.ToString("D2")))
                return root + check.ToString("D2");
        throw new InvalidOperationException("no check digits found");
    }
}
