/*
 * Runs the work of the account screens (sign-up codes, password reset, Pix renewal, notifications,
 * log retention) through their services, against the test database and local API processes started
 * from Node scripts. Each test starts only the processes it needs, before any service sends to
 * them, and every one is recorded in _stubs. The mail and WhatsApp scripts append one JSON object
 * per request to files under _dir, and LastLine reads the codes back out of those files. Dispose
 * kills the processes and then deletes _dir.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.RegularExpressions;
using Bellalio.Config;
using Bellalio.Helpers;
using Bellalio.Models;
using Bellalio.Services;
using Xunit;

namespace Bellalio.Tests;

/// <summary>
/// The account screens' jobs through the services their view models call, MariaDB and the stand-ins
/// (stubs/mail-api.js, whatsapp-api.js, cora-api.js, r2-storage.js). The Pix test repoints the shared
/// `cloudflare` row, hence the collection.
/// </summary>
[Collection("cloudflare")]
public sealed class AccountScreensTests : IDisposable
{
    /// <summary>
    /// A temporary folder for this instance that holds the JSON-lines files and the R2 folder tree;
    /// Dispose deletes it recursively.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("bellalio-acct-").FullName;
    /// <summary>
    /// Every process started through Start or StartR2 lands here so that Dispose can kill it.
    /// </summary>
    private readonly List<Process> _stubs = new();
    private readonly IActionLogService _log = new ActionLogService();

    /// <summary>
    /// xUnit creates a new instance for every test, so this runs before each one.
    /// </summary>
    public AccountScreensTests() => TestDatabase.Use();

    [Fact]
    public async Task Registration_SendsEmailAndWhatsAppCodes_RefusesWrongOnes_AcceptsRightOnes_CreatesAccount()
    {
        var mail = StartMail();
        var whatsapp = StartWhatsApp();
        IAccountService accounts = new AccountService();
        var email = $"r{Guid.NewGuid():N}@teste.local";
        // "11" followed by nine digits from 900000000 up to 999999998 (the upper bound is
        // exclusive) gives an 11-digit DDD plus number.
        var fone = "11" + Random.Shared.NextInt64(900000000, 999999999);

        // Step 2 of LoginViewModel: the e-mail code, then the WhatsApp code (excluding the e-mail one).
        Assert.False(await accounts.EmailExistsAsync(email));
        var emailCodes = new EmailVerificationService(_log);
        await emailCodes.SendCodeAsync(email);
        // The code is sent as two pairs of digits split by a dot, so "12.34" in the mail becomes
        // "1234".
        var emailCode = Regex.Match(LastLine(mail, "to", email).GetProperty("html").GetString()!,
            @"Código de validação: <strong>(\d\d)\.(\d\d)</strong>");
        var code4 = emailCode.Groups[1].Value + emailCode.Groups[2].Value;
        // Other only changes the first digit, so this checks that a code of the right length is
        // refused before the real one is accepted.
        Assert.False(emailCodes.VerifyCode(Other(code4)));
        Assert.True(emailCodes.VerifyCode(code4));

        var whatsAppCodes = new WhatsAppVerificationService(_log);
        await whatsAppCodes.SendCodeAsync(fone, emailCodes.GetCurrentCode());
        var text = LastLine(whatsapp, "number", $"55{fone}@s.whatsapp.net").GetProperty("text").GetString()!;
        // The WhatsApp code is six digits shown as ddd.ddd between asterisks, so "*123.456*"
        // becomes "123456".
        var whatsAppCode = Regex.Match(text, @"\*(\d{3})\.(\d{3})\*");
        var code6 = whatsAppCode.Groups[1].Value + whatsAppCode.Groups[2].Value;
        Assert.False(whatsAppCodes.VerifyCode(Other(code6)));
        Assert.True(whatsAppCodes.VerifyCode(code6));
        // A phone of area code 55, entered as the user types it (DDD + number), still gets the country code.
        var fone55 = "55" + Random.Shared.NextInt64(900000000, 999999999);
        await whatsAppCodes.SendCodeAsync(fone55);
        // Last throws when no line matches, so this call alone fails the test if the number was
        // not sent with the 55 prefix.
        LastLine(whatsapp, "number", $"55{fone55}@s.whatsapp.net");

        // Step 3: the account, with its 3-day demonstration.
        var account = await accounts.CreateAccountAsync(TestAccounts.NewCnpj(), "EMPRESA CADASTRO LTDA", "EMPRESA CADASTRO", null,
            email, fone, PasswordHelper.HashPassword("Senha@Nova1"), Guid.NewGuid().ToString(), "TESTE-PC");
        Assert.NotNull(account);
        Assert.True(await accounts.EmailExistsAsync(email));
    }

    [Fact]
    public async Task ForgottenPassword_IsResetByEmailCode_AndTheNewOneLogsIn()
    {
        var mail = StartMail();
        var t = await TestAccounts.CreateAsync();
        IAccountService accounts = new AccountService();
        var codes = new EmailVerificationService(_log);

        Assert.NotNull(await accounts.GetAccountByEmailAsync(t.Email));
        await codes.SendCodeAsync(t.Email);
        // This is the same two-pair code as at sign-up, matched here without the label text.
        var m = Regex.Match(LastLine(mail, "to", t.Email).GetProperty("html").GetString()!, @"<strong>(\d\d)\.(\d\d)</strong>");
        Assert.True(codes.VerifyCode(m.Groups[1].Value + m.Groups[2].Value));
        Assert.True(await accounts.UpdatePasswordAsync(t.Email, PasswordHelper.HashPassword("Trocada@Senha2")));

        // After the update, the new password logs in and the old one no longer does.
        Assert.NotNull(await TestAccounts.LogInAsync(t.Email, "Trocada@Senha2", t.ComputerId));
        Assert.Null(await TestAccounts.LogInAsync(t.Email, t.Password, t.ComputerId));
    }

    [Fact]
    public async Task PixCharge_StaysUnpaid_UntilCoraSaysPaid_ThenRenewsThirtyDays()
    {
        // The certificate files have to be written into the R2 folder tree before that process
        // starts serving it.
        StartR2WithCoraCertificate();
        var cora = StartCora();
        var t = await TestAccounts.CreateAsync();
        // First throws if no plan is worth at least 5.
        var plan = (await t.Service.GetPlansAsync()).First(p => p.Valor >= 5m);
        // The expiry date is read before any charge so that the renewal can be measured against
        // it.
        var before = (DateTime)TestDatabase.Scalar("SELECT dataVencimento FROM assinaturas WHERE id = @id", ("@id", t.AssinaturaId))!;
        var payments = new PaymentService(new CoraService(), t.Service);

        var charge = await payments.GetOrCreateChargeAsync(plan, t.AssinaturaId);
        Assert.StartsWith("000201", charge.PixEmv);
        Assert.False(await payments.CheckAndApplyPaymentAsync(t.AssinaturaId));
        // Asking again while the charge is unpaid returns the same open charge, flagged as reused.
        Assert.True((await payments.GetOrCreateChargeAsync(plan, t.AssinaturaId)).Reutilizada);
        Assert.False(await payments.CheckAndApplyPaymentAsync(t.AssinaturaId));

        using (var http = new HttpClient())
            (await http.PostAsync($"{cora}/test/invoices/{charge.InvoiceId}/pay", null)).EnsureSuccessStatusCode();

        Assert.True(await payments.CheckAndApplyPaymentAsync(t.AssinaturaId));
        var after = (DateTime)TestDatabase.Scalar("SELECT dataVencimento FROM assinaturas WHERE id = @id", ("@id", t.AssinaturaId))!;
        // The renewal adds exactly 30 days to the previous expiry date, so a subscription due in 3
        // days becomes due in 33.
        Assert.Equal(before.AddDays(30), after);
        Assert.Equal(plan.Id, Convert.ToInt32(TestDatabase.Scalar("SELECT planoId FROM assinaturas WHERE id = @id", ("@id", t.AssinaturaId))));
        // After being applied, the payment row is closed with aberto set to "N".
        Assert.Equal("N", TestDatabase.Scalar("SELECT aberto FROM pagamento WHERE idPix = @pix", ("@pix", charge.InvoiceId)));
        // Paid once: a second check finds no open charge.
        Assert.False(await payments.CheckAndApplyPaymentAsync(t.AssinaturaId));
    }

    [Fact]
    public async Task Notifications_ListExpiringSubscription_AndNewerVersionFromVersao()
    {
        var t = await TestAccounts.CreateAsync();
        // The major part 99 puts this version above the running release, with a random middle
        // part.
        var newer = $"99.{Random.Shared.Next(1000, 9999)}.0.0";
        // The insert and LAST_INSERT_ID run in one batch, so the new row's id comes back as the
        // scalar.
        var versaoId = Convert.ToInt32(TestDatabase.Scalar(
            "INSERT INTO versao (versaoA, versaoB) VALUES (@a, @b); SELECT LAST_INSERT_ID();", ("@a", newer), ("@b", newer)));
        try
        {
            TestDatabase.Scalar("UPDATE conta SET versaoId = @v WHERE id = @id", ("@v", versaoId), ("@id", t.ContaId));
            var notifications = new NotificationService(t.Service, new VersaoRepository());

            await notifications.RefreshAsync();

            var expiring = Assert.Single(notifications.Notifications, n => n.Kind == AppNotificationKind.SubscriptionExpiration);
            // The new account is within its 3-day demonstration, which yields this exact message.
            Assert.Equal("Sua assinatura vence em 3 dias", expiring.Message);
            var version = Assert.Single(notifications.Notifications, n => n.Kind == AppNotificationKind.NewVersion);
            Assert.Equal(newer, version.TargetVersion);
            Assert.Equal(ReleaseVersionInfo.VersaoA, version.CurrentVersion);
        }
        finally
        {
            // This runs in finally so that the shared conta and versao tables are restored even
            // when an assertion fails.
            TestDatabase.Scalar("UPDATE conta SET versaoId = 1 WHERE id = @id", ("@id", t.ContaId));
            TestDatabase.Scalar("DELETE FROM versao WHERE id = @id", ("@id", versaoId));
        }
    }

    [Fact]
    public async Task LogRetentionSetting_IsSaved_AndRemovesOlderLogFiles()
    {
        var t = await TestAccounts.CreateAsync();
        var settings = new SettingsService();
        // Retention is set to 3 days, and the log files below are aged around that limit.
        await settings.SaveLogRetentionDaysAsync(t.ContaId, t.AssinaturaId, 3);
        Assert.Equal(3, await settings.GetLogRetentionDaysAsync(t.ContaId, t.AssinaturaId));

        // LogRetentionService reads the fixed C:\Bellalio\Logs, which on Linux is a folder of that name here.
        var root = Directory.CreateDirectory(AppConstants.LogsRoot).FullName;
        var id = Guid.NewGuid().ToString("N");
        // At 5 days old this file is older than the limit, so it is removed.
        var old = LogFile(Path.Combine(root, $"bellalio-{id}.log"), days: 5);
        // At 1 day old this file is inside the limit, so it is kept.
        var recent = LogFile(Path.Combine(root, $"bellalio-{id}-recent.log"), days: 1);
        // Instance logs live in a subfolder named after the id, and this one, at 4 days old, is
        // removed too.
        var oldInstance = LogFile(Path.Combine(Directory.CreateDirectory(Path.Combine(root, id)).FullName, "instance-x.log"), days: 4);

        await new LogRetentionService(settings, t.Service).CleanupOldLogsForCurrentAccountAsync();

        Assert.False(File.Exists(old));
        Assert.False(File.Exists(oldInstance));
        Assert.True(File.Exists(recent));
        // LogsRoot lies outside _dir, so the kept file and the subfolder must be removed by hand.
        File.Delete(recent);
        Directory.Delete(Path.Combine(root, id));
    }

    private static string LogFile(string path, int days)
    {
        File.WriteAllText(path, "log");
        // Backdating the last write time is what makes the file look old to the cleanup.
        File.SetLastWriteTime(path, DateTime.Now.AddDays(-days));
        return path;
    }

    /// <summary>A code of the same length that differs in its first digit.</summary>
    private static string Other(string code) => (char)('0' + (code[0] - '0' + 1) % 10) + code[1..];

    /// <summary>
    /// Each line of the file is parsed as one JSON object, and the last one whose field equals
    /// value is returned.
    /// </summary>
    private static JsonElement LastLine(string file, string field, string value) =>
        File.ReadAllLines(file).Select(l => JsonDocument.Parse(l).RootElement).Last(e => e.GetProperty(field).GetString() == value);

    /// <summary>The mail API that EmailVerificationService falls back to; SMTP to 127.0.0.1 is refused.</summary>
    private string StartMail()
    {
        // The script listens on a free port and checks the same random key that the configuration
        // sends.
        var port = TestStubs.FreePort();
        var key = Guid.NewGuid().ToString("N");
        // AppConfig.Email is static, so this replaces the mail settings for every service in the
        // process.
        AppConfig.Email = new EmailEndpoint
        {
            User = "contato@teste.local", Password = "x", Host = "127.0.0.1", Port = 1,
            ApiUrl = $"http://127.0.0.1:{port}/api/mailsend.php", ApiKey = key
        };
        var file = Path.Combine(_dir, "mail.jsonl");
        Start("mail-api.js", file, port.ToString(), key);
        return file;
    }

    /// <summary>On the port and with the token of the seeded `apiWhatsApp` row.</summary>
    private string StartWhatsApp()
    {
        // The url and token come from the first seeded row, so the script listens exactly where
        // the service will call.
        var url = new Uri((string)TestDatabase.Scalar("SELECT url FROM apiWhatsApp ORDER BY id LIMIT 1")!);
        var token = (string)TestDatabase.Scalar("SELECT token FROM apiWhatsApp ORDER BY id LIMIT 1")!;
        var file = Path.Combine(_dir, "whatsapp.jsonl");
        Start("whatsapp-api.js", file, url.Port.ToString(), token);
        return file;
    }

    /// <summary>On the host of the seeded `cora` row, accepting its client id.</summary>
    private string StartCora()
    {
        // The trailing slash is trimmed so that callers can append "/test/invoices/..." without
        // doubling it.
        var host = ((string)TestDatabase.Scalar("SELECT apiReference FROM cora ORDER BY id LIMIT 1")!).TrimEnd('/');
        var clientId = (string)TestDatabase.Scalar("SELECT clientId FROM cora ORDER BY id LIMIT 1")!;
        Start("cora-api.js", new Uri(host).Port.ToString(), clientId);
        return host;
    }

    /// <summary>The R2 stand-in, with the `cloudflare` row pointed at it and a self-signed Cora client certificate.</summary>
    private void StartR2WithCoraCertificate()
    {
        // This builds the r2/cora/certificado/producao folder under _dir that the R2 process
        // serves.
        var folder = Directory.CreateDirectory(Path.Combine(_dir, "r2", "cora", "certificado", "producao")).FullName;
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=bellalio-local", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // The certificate is valid from one day ago to 30 days ahead, so it is already valid when
        // the test runs.
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        File.WriteAllText(Path.Combine(folder, "certificate.pem"), cert.ExportCertificatePem());
        File.WriteAllText(Path.Combine(folder, "private-key.key"), key.ExportPkcs8PrivateKeyPem());

        // The R2 process serves the r2 root, which includes the certificate folder created above.
        _stubs.Add(TestStubs.StartR2(Path.Combine(_dir, "r2")));
    }

    /// <summary>
    /// The arguments go to the script in order, for example the output file, then the port, then
    /// the key.
    /// </summary>
    private void Start(string script, params string[] args) => _stubs.Add(TestStubs.Start(script, args));

    public void Dispose()
    {
        // Each process is killed and awaited before _dir is deleted, so nothing is still writing
        // its files.
        foreach (var p in _stubs) { p.Kill(); p.WaitForExit(); p.Dispose(); }
        Directory.Delete(_dir, recursive: true);
    }
}
