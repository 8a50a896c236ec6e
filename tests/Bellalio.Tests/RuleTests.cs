/*
 * Each fact feeds fixed inputs to a rule helper and asserts the exact output, covering CNPJ and
 * contact-field validation, password hashing, placeholder substitution, log masking, sending
 * intervals, schedule windows and subscription naming. The facts share no state, so their order
 * does not matter.
 */
using Bellalio.Helpers;
using Bellalio.Models;
using Bellalio.ViewModels;
using Xunit;

namespace Bellalio.Tests;

/// <summary>Rules that touch no WPF type: validators, hashing, substitution, sanitising, schedules, names.</summary>
public class RuleTests
{
    /// <summary>
    /// The two check digits are tested one at a time: changing only the last digit (82) or only the
    /// first (91) must fail. A single repeated digit, 13 digits and an underscore separator are
    /// refused as well.
    /// </summary>
    [Fact]
    public void CnpjValidatorChecksLengthCharactersAndBothDigits()
    {
        Assert.True(CnpjValidator.IsValid("11.222.333/0001-81"));
        Assert.True(CnpjValidator.IsValid("11222333000181"));
        Assert.True(CnpjValidator.IsValid("12.abc.345/01de-35")); // alphanumeric form, lower case normalised
        Assert.False(CnpjValidator.IsValid("11.222.333/0001-82")); // second digit
        Assert.False(CnpjValidator.IsValid("11.222.333/0001-91")); // first digit
        Assert.False(CnpjValidator.IsValid("11111111111111"));
        Assert.False(CnpjValidator.IsValid("1122233300018"));
        Assert.False(CnpjValidator.IsValid("11_222_333/0001-81"));
        Assert.Null(CnpjValidator.Normalize("11_2"));
    }

    [Fact]
    public void ContactFieldsAreSanitisedAndBounded()
    {
        // Parentheses are dropped and repeated spaces collapsed; a name of 101 characters, or of
        // brackets alone, is refused.
        Assert.Equal("Ana Loja Sul", ContactFieldValidator.SanitizeContactName("  Ana (Loja)  Sul "));
        Assert.False(ContactFieldValidator.IsValidName("()"));
        Assert.False(ContactFieldValidator.IsValidName(new string('a', 101)));
        Assert.True(ContactFieldValidator.IsValidGroupName(" Clientes-SP 1 "));
        Assert.False(ContactFieldValidator.IsValidGroupName("- -"));
        Assert.False(ContactFieldValidator.IsValidListName("São Paulo"));
        // Phones are judged by their digits: the formatted number has 13 and passes, while 9 and
        // 14 digits fail.
        Assert.True(ContactFieldValidator.IsValidPhone("+55 (11) 98765-4321"));
        Assert.False(ContactFieldValidator.IsValidPhone("987654321"));
        Assert.False(ContactFieldValidator.IsValidPhone("55119876543210"));
        // Parm fields may be blank and hold up to 45 characters.
        Assert.True(ContactFieldValidator.IsValidParm("  "));
        Assert.True(ContactFieldValidator.IsValidParm(new string('x', 45)));
        Assert.False(ContactFieldValidator.IsValidParm(new string('x', 46)));
        Assert.Equal("ANA MARIA", ContactFieldValidator.NormalizeName("  ana   Maria "));
    }

    /// <summary>
    /// Verification is case-sensitive, two hashes of one password differ, and a stored value not in
    /// hash format gives false instead of throwing.
    /// </summary>
    [Fact]
    public void PasswordHashVerifiesOnlyTheSamePassword()
    {
        var hash = PasswordHelper.HashPassword("Senha@123");
        Assert.True(PasswordHelper.VerifyPassword("Senha@123", hash));
        Assert.False(PasswordHelper.VerifyPassword("senha@123", hash));
        Assert.NotEqual(hash, PasswordHelper.HashPassword("Senha@123")); // salted
        Assert.False(PasswordHelper.VerifyPassword("Senha@123", "sem-ponto"));
    }

    /// <summary>
    /// Only double braces count, and names match regardless of case and inner spaces, so "{{ FONE
    /// }}" takes Phone. An unset Parm3 becomes empty, while unknown names and single-brace text
    /// stay as written.
    /// </summary>
    [Fact]
    public void CampaignMessageFillsKnownVariablesAndKeepsTheRest()
    {
        var contact = new Contact { Name = "Ana", Phone = "11987654321", Parm2 = "Loja Sul" };
        Assert.Equal("Olá Ana (11987654321) da Loja Sul: [] {{Outro}} {Nome contato}",
            CampaignMessageSubstituter.Substitute("Olá {{Nome contato}} ({{ FONE }}) da {{parm2}}: [{{Parm3}}] {{Outro}} {Nome contato}", contact));
        // With no contact the template is returned unchanged; a null template gives an empty
        // string.
        Assert.Equal("{{Fone}}", CampaignMessageSubstituter.Substitute("{{Fone}}", null));
        Assert.Equal(string.Empty, CampaignMessageSubstituter.Substitute(null, contact));
    }

    [Fact]
    public void LogSanitizerMasksSecretsPhonesAndLongBodies()
    {
        // A 20-character token keeps its first and last four characters, but an 8-character one is
        // fully masked. A phone keeps its first two and last two digits, and a message its first
        // 10 characters plus its length.
        Assert.Equal("abcd...qrst", LogSanitizer.SanitizeToken("abcdefghijklmnopqrst"));
        Assert.Equal("***", LogSanitizer.SanitizeToken("12345678"));
        Assert.Equal("***", LogSanitizer.SanitizePassword("x"));
        Assert.Equal("55...21", LogSanitizer.SanitizePhone("+55 (11) 98765-4321"));
        Assert.Equal("Hello ther... (21 chars)", LogSanitizer.SanitizeMessageContent("Hello there, friend!!"));
        Assert.Equal(".../config.json", LogSanitizer.SanitizePath("/home/user/app/config.json"));

        // Keys such as Token, senha, client_secret and cookie are matched regardless of case and
        // their values become ***, while name is kept. Spaces around the colon are dropped and the
        // line break becomes a space.
        var body = LogSanitizer.SanitizeBodyForLog("{\"Token\" : \"abc\",\n\"senha\":\"x\",\"client_secret\":\"s\",\"cookie\":\"c\",\"name\":\"n\"}");
        Assert.Equal("{\"Token\":\"***\", \"senha\":\"***\",\"client_secret\":\"***\",\"cookie\":\"***\",\"name\":\"n\"}", body);
        // 400 characters are cut to exactly 300.
        Assert.Equal(300, LogSanitizer.SanitizeBodyForLog(new string('a', 400)).Length);
    }

    [Fact]
    public void SendingIntervalFollowsWindowThenAverageThenFixedPair()
    {
        // One hour for 60 messages gives 3600 / 60 = 60 s, and the expected 48 and 72 are that
        // average minus and plus 20%.
        var janela = new AgendamentoJanela { Dia = 1, Inicio = TimeSpan.FromHours(8), Fim = TimeSpan.FromHours(9), MaxMensagens = 60 };
        var p = new SendingParameters { TempoMedioSegundos = 10, MinIntervalSeconds = 90, MaxIntervalSeconds = 60 };
        Assert.Equal((48, 72), p.IntervaloParaJanela(janela));
        // A window whose start is after its end is not used, so the 10 s average gives 8 and 12.
        Assert.Equal((8, 12), p.IntervaloParaJanela(new AgendamentoJanela { Inicio = TimeSpan.FromHours(9), Fim = TimeSpan.FromHours(8), MaxMensagens = 5 }));
        p.TempoMedioSegundos = 0;
        // With neither a window nor an average, the fixed pair applies; (90, 90) keeps the minimum
        // although the maximum of 60 is below it.
        Assert.Equal((90, 90), p.IntervaloParaJanela(null));
    }

    [Fact]
    public void SendingParametersFormRefusesBadFieldsAndBuildsWindows()
    {
        // The form refuses to build until one day is active. A day whose start follows its end is
        // named in JanelasError, and a zero message limit and a blank retry count are flagged
        // together in one pass.
        var vm = new SendingParametersViewModel();
        Assert.False(vm.TryBuildParameters(out _)); // no active day
        Assert.True(vm.HasJanelasError);

        var monday = vm.Janelas.First(j => j.Dia == 1);
        monday.IsAtivo = true;
        monday.InicioText = "12:00";
        monday.FimText = "08:00";
        Assert.False(vm.TryBuildParameters(out _));
        Assert.Contains("seg", vm.JanelasError);

        monday.InicioText = "08:00";
        monday.FimText = "12:00";
        vm.MaxMessagesText = "0";
        vm.MaxRetriesText = "";
        Assert.False(vm.TryBuildParameters(out _));
        Assert.True(vm.HasMaxMessagesError && vm.HasMaxRetriesError);

        vm.MaxMessagesText = "20";
        vm.MaxRetriesText = "2";
        Assert.True(vm.TryBuildParameters(out var built));
        var janela = Assert.Single(built.Janelas);
        Assert.Equal(20, janela.MaxMensagens); // the global limit goes to a window without its own
        Assert.Equal(720, built.TempoMedioSegundos); // 4 h / 20 messages = 12 min
        // 720 minus and plus 20% gives 576 and 864.
        Assert.Equal((576, 864), (built.MinIntervalSeconds, built.MaxIntervalSeconds));
    }

    [Fact]
    public void ScheduleWindowsFindCurrentAndNextAndRoundTrip()
    {
        var ag = new Agendamento();
        // The text form is day, start, end and an optional limit, with semicolons between windows.
        // A missing limit is written back as 0, and a window that ends before it starts is still
        // kept.
        ag.DeserializeJanelas("1,08:00,12:00,30; 7,13:00,18:00; 3,10:00,09:00,5");
        Assert.Equal(3, ag.Janelas.Count);
        Assert.Equal("1,08:00,12:00,30;7,13:00,18:00,0;3,10:00,09:00,5", ag.SerializeJanelas());

        var monday10 = new DateTime(2025, 6, 2, 10, 0, 0); // a Monday
        Assert.Equal(1, ag.FindJanelaCorrente(monday10)!.Dia);
        Assert.False(ag.IsDentroDeJanela(monday10.AddHours(2))); // end exclusive
        Assert.True(ag.IsDentroDeJanela(new DateTime(2025, 6, 8, 13, 0, 0))); // Sunday = 7, start inclusive
        Assert.False(ag.IsDentroDeJanela(new DateTime(2025, 6, 4, 9, 30, 0))); // inactive window (start after end)

        // From inside Monday's window, the next start is Sunday 13:00, passing over Wednesday's
        // inactive window. With only the Monday window left, the next start falls a week later.
        var next = ag.FindProximaJanela(monday10)!.Value;
        Assert.Equal((7, new DateTime(2025, 6, 8, 13, 0, 0)), (next.Janela.Dia, next.Quando));
        ag.DeserializeJanelas("1,08:00,12:00");
        Assert.Equal(new DateTime(2025, 6, 9, 8, 0, 0), ag.FindProximaJanela(monday10)!.Value.Quando); // next week

        // A JSON array is accepted too; one unreadable day in the text form discards every window.
        ag.DeserializeJanelas("[{\"dia\":2,\"inicio\":\"09:00\",\"fim\":\"10:00\",\"maxMensagens\":4}]");
        Assert.Equal(TimeSpan.FromHours(9), Assert.Single(ag.Janelas).Inicio);
        ag.DeserializeJanelas("x,08:00,12:00");
        Assert.Empty(ag.Janelas);

        var janelas = new[]
        {
            new AgendamentoJanela { Inicio = TimeSpan.FromHours(8), Fim = TimeSpan.FromHours(12), MaxMensagens = 120 },
            new AgendamentoJanela { Inicio = TimeSpan.FromHours(13), Fim = TimeSpan.FromHours(18) }
        };
        // The expected 90 is the mean of 14400 s / 120 = 120 and 18000 s / 300 = 60, the second
        // window having no limit of its own.
        Assert.Equal(90, Agendamento.CalcularTempoMedio(janelas, 300));
        // The hour part appears only when nonzero: 3725 s is 1:02:05 and 125 s is 02:05.
        Assert.Equal("1:02:05", Agendamento.FormatarCountdown(TimeSpan.FromSeconds(3725)));
        Assert.Equal("02:05", Agendamento.FormatarCountdown(TimeSpan.FromSeconds(125)));
    }

    [Fact]
    public void SubscriptionNamesTakeTheLowestFreeAssN()
    {
        var subs = new[]
        {
            new SubscriptionData { AssinaturaId = 1, Nome = "ass1" },
            new SubscriptionData { AssinaturaId = 3, Nome = " Ass3 " },
            new SubscriptionData { AssinaturaId = 4, Nome = "Ass2" }
        };
        // Names compare trimmed and regardless of case, so Ass1 to Ass3 are taken and Ass4 is the
        // lowest free; excluding subscription 4 frees its Ass2.
        Assert.Equal("Ass4", SubscriptionNameHelper.GetNextSubscriptionName(subs));
        Assert.Equal("Ass2", SubscriptionNameHelper.GetNextSubscriptionName(subs, excludedSubscriptionId: 4));
        // Both parts are trimmed and joined with " - "; a null or blank part is dropped.
        Assert.Equal("MENSAL - Loja", SubscriptionNameHelper.FormatDisplayName(" MENSAL ", "Loja "));
        Assert.Equal("Loja", SubscriptionNameHelper.FormatDisplayName(null, "Loja"));
        Assert.Equal("MENSAL", SubscriptionNameHelper.FormatDisplayName("MENSAL", " "));
    }
}
