/*
 * Runs campaigns end to end. CampaignRepository stores campaigns and their attachments;
 * SendingProcessorService sends a SendingJob through ServerApiService to a Node server started per
 * test from stubs/whatsapp-server in a temporary folder. Results are checked both in that server's
 * sent.log and in the envio table. The folder, port and token are fixed per test-class instance
 * and shared by StartInstanceAsync, Job and the processor's state file, so the job reaches the
 * same server it configured. Pause and cancel are triggered from ProgressChanged handlers.
 * AgendamentoRepository round trips and the shipped emoji catalog are checked separately.
 */
using System.Diagnostics;
using System.Text.Json;
using Bellalio.Models;
using Bellalio.Services;
using Xunit;

namespace Bellalio.Tests;

/// <summary>
/// Campaigns, sends and schedules through the program's own classes, MariaDB and a running
/// instance stand-in (stubs/whatsapp-server, copied into a folder of its own with its config).
/// </summary>
public sealed class CampaignTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder. It holds the
    /// server's index.js, config.json, instance-identity.json and sent.log, plus the processor's
    /// saved state.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("bellalio-inst-").FullName;
    /// <summary>
    /// Two 32-character hex GUIDs give a 64-character token. The same value goes into the server's
    /// config.json and into the job's send target, so sends are authorised.
    /// </summary>
    private readonly string _token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
    /// <summary>
    /// The one port is written into the server config and used by every job target and API call in
    /// the test.
    /// </summary>
    private readonly int _port = TestStubs.FreePort();
    /// <summary>
    /// Set only by StartInstanceAsync, so tests that never send leave it null; DisposeAsync allows
    /// for that.
    /// </summary>
    private Process? _server;
    private TestAccount _account = null!;

    /// <summary>
    /// Keeping the saved-state file inside the per-test folder means a new processor built on the
    /// same path finds the previous one's job, as the resume test relies on.
    /// </summary>
    private string StatePath => Path.Combine(_folder, "envio-pendente.json");

    public async Task InitializeAsync()
    {
        // A new account per test keeps campaign loads, envio counts and history scoped to this
        // test's rows.
        _account = await TestAccounts.CreateAsync();
    }

    public Task DisposeAsync()
    {
        // The whole process tree is killed before disposal. Failures deleting the folder are
        // swallowed so cleanup never fails a test.
        if (_server is { HasExited: false }) _server.Kill(entireProcessTree: true);
        _server?.Dispose();
        try { Directory.Delete(_folder, recursive: true); } catch { }
        return Task.CompletedTask;
    }

    [Fact]
    public async Task Campaign_with_attachments_is_saved_loaded_and_deleted()
    {
        var repo = new CampaignRepository();
        var campaign = new Campaign
        {
            Name = "Promo " + Guid.NewGuid().ToString("N")[..8],
            Description = "Descrição",
            MessageText = "Olá {{Nome Contato}} 😀",
            Attachments =
            {
                new CampaignAttachment { Type = CampaignAttachmentType.Image, FilePath = "/tmp/foto.png", DisplayName = "foto.png", FileSizeBytes = 1234 },
                new CampaignAttachment { Type = CampaignAttachmentType.YouTubeLink, Url = "https://youtu.be/x", DisplayName = "vídeo" },
            }
        };
        // SaveAsync writes the database ids back into the campaign object and into each
        // attachment's DbId.
        await repo.SaveAsync(new[] { campaign }, _account.AssinaturaId);
        Assert.True(campaign.Id > 0);
        Assert.All(campaign.Attachments, a => Assert.True(a.DbId > 0));

        var loaded = Assert.Single(await repo.LoadAsync(_account.AssinaturaId));
        Assert.Equal((campaign.Name, "Descrição", "Olá {{Nome Contato}} 😀"), (loaded.Name, loaded.Description, loaded.MessageText));
        Assert.Equal(new[] { CampaignAttachmentType.Image, CampaignAttachmentType.YouTubeLink }, loaded.Attachments.Select(a => a.Type));
        // The attachment's own Id, distinct from DbId, survives the round trip along with its path
        // and size.
        Assert.Equal((campaign.Attachments[0].Id, "/tmp/foto.png", 1234L), (loaded.Attachments[0].Id, loaded.Attachments[0].FilePath, loaded.Attachments[0].FileSizeBytes!.Value));
        Assert.Equal("https://youtu.be/x", loaded.Attachments[1].Url);

        // Saving the edited collection rewrites the attachment list.
        loaded.Attachments.RemoveAt(0);
        // Saving after removing the image leaves only the YouTube link, so a save replaces the
        // stored attachment list rather than adding to it.
        await repo.SaveAsync(new[] { loaded }, _account.AssinaturaId);
        Assert.Equal(CampaignAttachmentType.YouTubeLink, Assert.Single(Assert.Single(await repo.LoadAsync(_account.AssinaturaId)).Attachments).Type);

        // Deleting the campaign also removes its campanhaAnexo rows, which a direct count
        // confirms.
        await repo.DeleteCampaignAsync(_account.AssinaturaId, campaign.Id);
        Assert.Empty(await repo.LoadAsync(_account.AssinaturaId));
        Assert.Equal(0L, Convert.ToInt64(TestDatabase.Scalar("SELECT COUNT(*) FROM campanhaAnexo WHERE campanhaId = @id", ("@id", campaign.Id))));
    }

    [Fact]
    public async Task Send_to_three_contacts_records_the_filled_in_messages_and_counts_them()
    {
        await StartInstanceAsync();
        var campaignId = await SaveCampaignAsync();
        await using var processor = NewProcessor();
        // Subscribing before StartSendingAsync ensures a fast completion is not missed.
        var completed = Completion(processor);

        await processor.StartSendingAsync(Job(campaignId, 3));
        // The 30-second WaitAsync turns a send that never finishes into a failure instead of a
        // hang.
        var result = await completed.WaitAsync(TimeSpan.FromSeconds(30));

        Assert.Equal((3, 0, 0, false), (result.TotalSent, result.TotalFailed, result.TotalPending, result.WasCancelled));
        var sent = SentMessages();
        // The placeholders are filled per contact from Name and Parm1. For example, contact 0
        // (Name "Contato 0", Parm1 "C0") becomes "Olá Contato 0, seu código é C0".
        Assert.Equal(new[] { "Olá Contato 0, seu código é C0", "Olá Contato 1, seu código é C1", "Olá Contato 2, seu código é C2" },
            sent.Select(m => m.Message));
        // The recipient is 55, then DDD 11, then the 9-digit phone ("9" plus 8 random digits),
        // then @s.whatsapp.net, giving 5511 followed by nine digits.
        Assert.All(sent, m => Assert.Matches(@"^5511\d{9}@s\.whatsapp\.net$", m.To));
        // Three envio rows with status ENVIADA and envioStatus 2 are tied to a campaign.
        Assert.Equal(3L, CountEnvio("ENVIADA", 2));

        // The dashboard and the scoped history both report three sent with no failures, and the
        // history's CampaignId is the campaign id as a string.
        var dashboard = await _account.Service.GetSendDashboardDataAsync(campaignId);
        Assert.Equal((3, 3, 0), (dashboard.Total, dashboard.Enviados, dashboard.Falhas));
        var history = Assert.Single(await new CampaignHistoryRepository().LoadScopedAsync(_account.ContaId, _account.AssinaturaId));
        Assert.Equal((campaignId.ToString(), 3, 3), (history.CampaignId, history.Total, history.Sent));
        // Once the job completes, no incomplete job is left for resume.
        Assert.False(processor.HasIncompleteJob);
    }

    [Fact]
    public async Task Send_past_the_plan_quota_stops_with_its_message()
    {
        await StartInstanceAsync();
        var campaignId = await SaveCampaignAsync();
        // Reads the plan limit of the fresh account's subscription from the database instead of
        // hard-coding it.
        var limit = Convert.ToInt32(TestDatabase.Scalar(
            "SELECT p.limiteEnvio FROM assinaturas a JOIN plano p ON p.id = a.planoId WHERE a.id = @a", ("@a", _account.AssinaturaId)));
        // Inserting limit-1 ENVIADA rows leaves exactly one free slot. For example, a limit of 5
        // gets 4 rows, so the first contact sends and the second hits the limit. These rows have
        // no campanhaId, so CountEnvio ignores them.
        for (var i = 0; i < limit - 1; i++)
            TestDatabase.Scalar("INSERT INTO envio (contaId, assinaturaId, status) VALUES (@c, @a, 'ENVIADA')",
                ("@c", _account.ContaId), ("@a", _account.AssinaturaId));

        await using var processor = NewProcessor();
        // This test waits on SendingError rather than completion, because hitting the quota is
        // reported as an error.
        var error = new TaskCompletionSource<SendingErrorEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        processor.SendingError += (_, e) => error.TrySetResult(e);
        await processor.StartSendingAsync(Job(campaignId, 3));

        var e = await error.Task.WaitAsync(TimeSpan.FromSeconds(30));
        // The fatal error carries the plan-limit text. Exactly one message reached the server, and
        // no resumable job is kept.
        Assert.Contains("Limite de envios do plano", e.ErrorMessage);
        Assert.True(e.IsFatal);
        Assert.Single(SentMessages());
        Assert.False(processor.HasIncompleteJob);
    }

    [Fact]
    public async Task Paused_send_is_resumed_from_its_saved_state_and_completes_the_rest()
    {
        await StartInstanceAsync();
        var campaignId = await SaveCampaignAsync();
        // Not declared with await using, because it must be disposed midway, before the second
        // processor reads its state.
        var first = NewProcessor();
        Task? pausing = null;
        var asked = false;
        // The handler runs on the processor's progress callback, so it only starts PauseAsync and
        // stores the task.
        first.ProgressChanged += (_, e) =>
        {
            // PauseAsync reports Pausing itself, so the handler asks once.
            if (e.Progress.Sent == 1 && !asked) { asked = true; pausing = first.PauseAsync(); }
        };
        await first.StartSendingAsync(Job(campaignId, 3));
        // The test polls until the handler has stored the pause task, then awaits it so the pause
        // is complete before checking.
        await WaitUntilAsync(() => pausing is not null);
        await pausing!;

        // Paused after the first send, so sent.log holds one line.
        Assert.True(first.IsPaused);
        Assert.Single(SentMessages());
        // Disposing the paused processor leaves its state file on disk, which is what the second
        // processor reads.
        await first.DisposeAsync();

        // A new processor (as after a restart) picks the job up from the file.
        await using var second = NewProcessor();
        Assert.True(second.HasIncompleteJob);
        var completed = Completion(second);
        // TryResumeAsync returns true and sends the remaining two. TotalSent counts all three,
        // including the send made before the pause.
        Assert.True(await second.TryResumeAsync());
        var result = await completed.WaitAsync(TimeSpan.FromSeconds(30));

        Assert.Equal(3, result.TotalSent);
        // The last two characters of each message, C0, C1 and C2, show the order and that no
        // contact was sent twice.
        Assert.Equal(new[] { "C0", "C1", "C2" }, SentMessages().Select(m => m.Message[^2..]));
        Assert.Equal(3L, CountEnvio("ENVIADA", 2));
        // The state file is deleted once the resumed job completes.
        Assert.False(File.Exists(StatePath));
    }

    [Fact]
    public async Task Cancelled_send_leaves_the_rest_unsent()
    {
        await StartInstanceAsync();
        var campaignId = await SaveCampaignAsync();
        await using var processor = NewProcessor();
        var completed = Completion(processor);
        Task? cancelling = null;
        var asked = false;
        processor.ProgressChanged += (_, e) =>
        {
            // Cancellation is requested after the first send, from inside the progress handler.
            if (e.Progress.Sent == 1 && !asked) { asked = true; cancelling = processor.CancelAsync(); }
        };

        await processor.StartSendingAsync(Job(campaignId, 3));
        var result = await completed.WaitAsync(TimeSpan.FromSeconds(30));
        // Awaiting the cancel task surfaces any exception it raised.
        await cancelling!;

        // One contact was sent and two were left pending, and the job is not kept for resume.
        Assert.Equal((true, 1, 2), (result.WasCancelled, result.TotalSent, result.TotalPending));
        Assert.Single(SentMessages());
        Assert.Equal(1L, CountEnvio("ENVIADA", 2));
        Assert.False(processor.HasIncompleteJob);
    }

    [Fact]
    public async Task Schedule_is_saved_and_loaded_back()
    {
        var campaignId = await SaveCampaignAsync();
        var repo = new AgendamentoRepository();
        var ag = new Agendamento
        {
            ContaId = _account.ContaId,
            AssinaturaId = _account.AssinaturaId,
            CampanhaId = campaignId,
            ListaNomeId = 1,
            Instancias = { new AgendamentoInstancia { InstanceId = "inst-1", Port = 9100, Name = "Loja" } },
            Janelas =
            {
                new AgendamentoJanela { Dia = 1, Inicio = TimeSpan.FromHours(8), Fim = TimeSpan.FromHours(12), MaxMensagens = 30 },
                new AgendamentoJanela { Dia = 5, Inicio = new TimeSpan(13, 30, 0), Fim = TimeSpan.FromHours(18) },
            },
            TempoMedioSegundos = 45,
            Status = AgendamentoStatus.Parado,
        };
        // The insert returns the new id. The status is then changed from Parado to Ativo through
        // its own call, and the load shows the change.
        var id = await repo.InsertAgendamentoAsync(ag);
        await repo.UpdateAgendamentoStatusAsync(_account.ContaId, _account.AssinaturaId, id, AgendamentoStatus.Ativo);

        var loaded = await repo.GetAgendamentoByIdAsync(_account.ContaId, _account.AssinaturaId, id);
        Assert.NotNull(loaded);
        Assert.Equal((campaignId, AgendamentoStatus.Ativo, 45), (loaded!.CampanhaId, loaded.Status, loaded.TempoMedioSegundos));
        // Comparing the serialized windows checks day, start, end and MaxMensagens together,
        // including the second window's unset limit.
        Assert.Equal(ag.SerializeJanelas(), loaded.SerializeJanelas());
        var inst = Assert.Single(loaded.Instancias);
        Assert.Equal(("inst-1", 9100, "Loja"), (inst.InstanceId, inst.Port, inst.Name));
        // The list query carries the campaign's name, which SaveCampaignAsync always starts with
        // "Campanha ".
        Assert.StartsWith("Campanha ", Assert.Single(await repo.GetAgendamentosAsync(_account.ContaId, _account.AssinaturaId)).CampanhaNome);
    }

    /// <summary>
    /// Each call builds a new processor on the same StatePath, so a later one sees an earlier one's
    /// saved job.
    /// </summary>
    private SendingProcessorService NewProcessor() =>
        new(new ServerApiService(), _account.Service, new CampaignHistoryRepository(), null, StatePath);

    /// <summary>
    /// The returned task completes on SendingCompleted or faults on SendingError, whichever comes
    /// first; later events are ignored by TrySet. RunContinuationsAsynchronously keeps the test's
    /// continuation off the thread raising the event.
    /// </summary>
    private static Task<SendingCompletedEventArgs> Completion(ISendingProcessorService processor)
    {
        var tcs = new TaskCompletionSource<SendingCompletedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        processor.SendingCompleted += (_, e) => tcs.TrySetResult(e);
        processor.SendingError += (_, e) => tcs.TrySetException(new Exception(e.ErrorMessage));
        return tcs.Task;
    }

    private async Task<int> SaveCampaignAsync()
    {
        // The stored template uses the same placeholders as the job's MessageBody.
        var campaign = new Campaign { Name = "Campanha " + Guid.NewGuid().ToString("N")[..8], MessageText = "Olá {{Nome Contato}}, seu código é {{Parm1}}" };
        await new CampaignRepository().SaveAsync(new[] { campaign }, _account.AssinaturaId);
        return campaign.Id;
    }

    /// <summary>
    /// Contacts get ids 1..n, Name "Contato i" and Parm1 "Ci", all under DDD 11. Zero min and max
    /// intervals send without waiting. The single target uses this test's port and token.
    /// </summary>
    private SendingJob Job(int campaignId, int contacts) => new(
        Id: Guid.NewGuid().ToString("N"),
        InstanceId: "inst-teste",
        Port: _port,
        MessageBody: "Olá {{Nome Contato}}, seu código é {{Parm1}}",
        Contacts: Enumerable.Range(0, contacts).Select(i => new Contact
        {
            Id = (i + 1).ToString(),
            Name = $"Contato {i}",
            Ddd = "11",
            Phone = "9" + Random.Shared.Next(10000000, 99999999),
            Parm1 = $"C{i}",
            ListaNomeId = 1,
        }).ToList(),
        Parameters: new SendingParameters { MinIntervalSeconds = 0, MaxIntervalSeconds = 0 },
        CreatedAt: DateTime.UtcNow,
        Targets: new List<SendingInstanceTarget> { new("inst-teste", _port, "Teste", _token) },
        CampaignId: campaignId,
        CampaignName: "Campanha",
        InstanceName: "Teste");

    /// <summary>
    /// The campanhaId IS NOT NULL filter leaves out rows inserted directly without a campaign, such
    /// as the quota test's filler rows.
    /// </summary>
    private long CountEnvio(string status, int envioStatus) => Convert.ToInt64(TestDatabase.Scalar(
        "SELECT COUNT(*) FROM envio WHERE contaId = @c AND assinaturaId = @a AND status = @s AND envioStatus = @e AND campanhaId IS NOT NULL",
        ("@c", _account.ContaId), ("@a", _account.AssinaturaId), ("@s", status), ("@e", envioStatus)));

    /// <summary>
    /// Each line of sent.log is a JSON object with to and message. A missing file means nothing was
    /// sent, so the result is an empty list.
    /// </summary>
    private List<(string To, string Message)> SentMessages()
    {
        var log = Path.Combine(_folder, "sent.log");
        if (!File.Exists(log)) return new();
        return File.ReadAllLines(log).Select(l =>
        {
            using var doc = JsonDocument.Parse(l);
            return (doc.RootElement.GetProperty("to").GetString()!, doc.RootElement.GetProperty("message").GetString()!);
        }).ToList();
    }

    /// <summary>Runs stubs/whatsapp-server from a folder holding its config and identity, opens its session and pairs it.</summary>
    private async Task StartInstanceAsync()
    {
        // The server runs from this folder as its working directory and reads its config and
        // identity from there.
        File.Copy(Path.Combine(TestStubs.RepoRoot(), "stubs", "whatsapp-server", "index.js"), Path.Combine(_folder, "index.js"));
        File.WriteAllText(Path.Combine(_folder, "config.json"), JsonSerializer.Serialize(new
        {
            name = "Teste", port = _port, bindAddress = "127.0.0.1", authToken = _token, enableWebSocket = false
        }));
        File.WriteAllText(Path.Combine(_folder, "instance-identity.json"), JsonSerializer.Serialize(new { instanceId = "inst-teste", name = "Teste" }));

        // Runs node from PATH. Standard output is redirected so its first line can be read.
        _server = Process.Start(new ProcessStartInfo("node", "index.js")
        {
            WorkingDirectory = _folder, RedirectStandardOutput = true, UseShellExecute = false
        })!;
        // The first output line must start with "listening" within 15 seconds before any HTTP call
        // is made.
        var line = await _server.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(15));
        Assert.StartsWith("listening", line);

        // With the token set, StartAsync opens the session and PairAsync pairs it, so the
        // processor finds the instance ready to send.
        var api = new ServerApiService();
        api.SetAuthToken(_token);
        Assert.True(await api.StartAsync(_port));
        await TestStubs.PairAsync(_port, _token);
    }

    /// <summary>
    /// Polls every 20 ms and throws TimeoutException after 30 seconds.
    /// </summary>
    private static async Task WaitUntilAsync(Func<bool> condition)
    {
        var sw = Stopwatch.StartNew();
        while (!condition())
        {
            if (sw.Elapsed > TimeSpan.FromSeconds(30)) throw new TimeoutException();
            await Task.Delay(20);
        }
    }

}

/// <summary>
/// Checks the emoji catalog shipped with the program, with no database or server involved.
/// </summary>
public class EmojiCatalogTests
{
    [Fact]
    public async Task Shipped_catalog_loads_and_searches_without_accents()
    {
        var catalog = new EmojiCatalogService();
        // At least 50 entries load.
        Assert.True((await catalog.GetAllAsync()).Count >= 50);
        // The query "Coração" must find the red heart. Each result's name only needs to contain
        // "oração", so either case of the first letter passes.
        var hearts = await catalog.SearchAsync("Coração");
        Assert.Contains(hearts, e => e.Emoji == "❤️");
        Assert.All(hearts, e => Assert.Contains("oração", e.Name));
    }
}
