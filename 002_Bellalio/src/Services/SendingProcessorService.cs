using System.Diagnostics;
using System.Text.Json;
using Bellalio.Helpers;
using Bellalio.Models;
using Serilog;

namespace Bellalio.Services;

/// <summary>
/// Executa um <see cref="SendingJob"/>: para cada contato reserva uma mensagem na cota do plano
/// (tabela envio), envia pela instância com o token dela, grava o resultado e informa o progresso.
/// O estado é gravado em disco a cada mensagem para retomar sem repetir contatos.
/// </summary>
public sealed class SendingProcessorService : ISendingProcessorService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly IServerApiService _api;
    private readonly IAccountService _accountService;
    private readonly ICampaignHistoryRepository _history;
    private readonly IDetectionService? _detection;
    private readonly string _stateFilePath;
    private readonly object _gate = new();

    private SendingJob? _job;
    private SendingProgressState? _state;
    private List<SendingRecord> _records = new();
    private SendingProgress _progress = new();
    private Task? _runTask;
    private CancellationTokenSource? _cancelCts;
    private CancellationTokenSource? _pauseCts;
    private volatile bool _pauseRequested;
    private bool _paused;
    private int _pendingResults;
    private readonly Stopwatch _elapsed = new();

    public SendingProcessorService(
        IServerApiService serverApiService,
        IAccountService accountService,
        ICampaignHistoryRepository historyRepository,
        IDetectionService? detectionService = null,
        string? stateFilePath = null)
    {
        _api = serverApiService;
        _accountService = accountService;
        _history = historyRepository;
        _detection = detectionService;
        _stateFilePath = stateFilePath ?? Path.Combine(AppConstants.AppRoot, "envio-pendente.json");
    }

    public SendingJob? ActiveJob => _job;
    public SendingProgress Progress => _progress;
    public IReadOnlyList<SendingRecord> Records { get { lock (_gate) return _records.ToList(); } }
    public bool IsProcessing => _runTask is { IsCompleted: false };
    public bool IsPaused => _paused;
    public bool HasIncompleteJob => (_job is not null && _state is not null && (_paused || IsProcessing)) || File.Exists(_stateFilePath);
    public SendingProgressState? LastPersistedState { get; private set; }

    public event EventHandler<SendingProgressEventArgs>? ProgressChanged;
    public event EventHandler<SendingCompletedEventArgs>? SendingCompleted;
    public event EventHandler<SendingErrorEventArgs>? SendingError;

    public Task StartSendingAsync(SendingJob job, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(job);
        if (IsProcessing)
            throw new InvalidOperationException("Já existe um envio em andamento.");
        if (job.Contacts is null || job.Contacts.Count == 0)
            throw new InvalidOperationException("O envio não tem destinatários.");
        if (!_accountService.HasCurrentAccount || _accountService.CurrentAssinaturaId is null)
            throw new InvalidOperationException("Conta ou assinatura não disponível.");

        _job = job;
        _records = new List<SendingRecord>();
        _pendingResults = 0;
        _state = new SendingProgressState
        {
            JobId = job.Id,
            ContaId = _accountService.CurrentAccountId,
            AssinaturaId = _accountService.CurrentAssinaturaId,
            AssinaturaComputerId = _accountService.CurrentComputerIdentifier,
            Pending = job.Contacts.Count,
            LastUpdatedAt = DateTime.UtcNow,
            ProcessingState = SendingState.Starting.ToString(),
            Records = _records,
        };
        _elapsed.Reset();
        Persist();
        Log.Information("Envio {JobId}: iniciado com {Total} contato(s) pela instância {Instancia}:{Porta}",
            job.Id, job.Contacts.Count, job.InstanceName, job.Port);
        StartLoop(ct);
        return Task.CompletedTask;
    }

    public Task<bool> TryResumeAsync(CancellationToken ct = default)
    {
        if (IsProcessing)
            return Task.FromResult(false);

        if (_paused && _job is not null)
        {
            StartLoop(ct);
            return Task.FromResult(true);
        }

        var saved = LoadPersisted();
        if (saved?.Job is null || saved.State is null)
            return Task.FromResult(false);

        LastPersistedState = saved.State;
        // Only the account and subscription that started the job may carry it on.
        if (saved.State.ContaId != _accountService.CurrentAccountId ||
            saved.State.AssinaturaId != _accountService.CurrentAssinaturaId)
        {
            Log.Information("Envio {JobId}: estado salvo pertence a outra conta/assinatura — não retomado.", saved.State.JobId);
            return Task.FromResult(false);
        }

        _job = saved.Job;
        _state = saved.State;
        _records = saved.State.Records ?? new List<SendingRecord>();
        _state.Records = _records;
        Log.Information("Envio {JobId}: retomado a partir do contato {Index}", _state.JobId, _state.NextIndex);
        StartLoop(ct);
        return Task.FromResult(true);
    }

    public async Task PauseAsync()
    {
        if (!IsProcessing) return;
        _pauseRequested = true;
        try { _pauseCts?.Cancel(); } catch (ObjectDisposedException) { }
        Report(SendingState.Pausing);
        await WaitRunAsync();
    }

    public async Task ResumeAsync()
    {
        if (!_paused || _job is null) return;
        await TryResumeAsync();
    }

    public async Task CancelAsync()
    {
        if (_job is null || _state is null) return;
        if (!IsProcessing && !_paused) return;

        var wasRunning = IsProcessing;
        try { _cancelCts?.Cancel(); } catch (ObjectDisposedException) { }
        Report(SendingState.Canceling);
        await WaitRunAsync();

        // A paused job has no loop left to finish it, so it is closed here.
        if (!wasRunning)
            await FinishAsync(cancelled: true);
    }

    public void ClearLastResult()
    {
        if (IsProcessing || _paused) return;
        lock (_gate)
        {
            _job = null;
            _state = null;
            _records = new List<SendingRecord>();
            _progress = new SendingProgress();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The run stops as a pause, so its saved state lets the next session resume it.
        if (IsProcessing)
        {
            _pauseRequested = true;
            try { _pauseCts?.Cancel(); } catch (ObjectDisposedException) { }
            await WaitRunAsync();
        }
        _cancelCts?.Dispose();
        _pauseCts?.Dispose();
    }

    private void StartLoop(CancellationToken ct)
    {
        _paused = false;
        _pauseRequested = false;
        _cancelCts?.Dispose();
        _pauseCts?.Dispose();
        _cancelCts = ct.CanBeCanceled ? CancellationTokenSource.CreateLinkedTokenSource(ct) : new CancellationTokenSource();
        _pauseCts = new CancellationTokenSource();
        var cancel = _cancelCts.Token;
        var pause = _pauseCts.Token;
        _elapsed.Start();
        _runTask = Task.Run(() => RunAsync(cancel, pause));
    }

    private async Task WaitRunAsync()
    {
        var task = _runTask;
        if (task is null) return;
        try { await task; }
        catch (Exception ex) { Log.Warning(ex, "Envio: término do processamento com exceção"); }
    }

    private async Task RunAsync(CancellationToken cancel, CancellationToken pause)
    {
        var job = _job!;
        var state = _state!;
        var parameters = job.Parameters ?? new SendingParameters();
        var contaId = state.ContaId ?? _accountService.CurrentAccountId;
        var assinaturaId = state.AssinaturaId ?? _accountService.CurrentAssinaturaId;
        var instanceName = string.IsNullOrWhiteSpace(job.InstanceName) ? job.InstanceId : job.InstanceName!;
        var sentThisRun = 0;

        try
        {
            Report(SendingState.Sending);
            var authToken = await ResolveAuthTokenAsync(job, cancel);
            if (string.IsNullOrWhiteSpace(authToken))
            {
                await FailAsync($"Instância {instanceName} sem token de autenticação nesta máquina.");
                return;
            }

            // Phones of contacts already handled count for duplicate detection after a resume.
            var seen = new HashSet<string>(job.Contacts.Take(state.NextIndex).Select(Destination));

            for (var i = state.NextIndex; i < job.Contacts.Count; i++)
            {
                if (_pauseRequested) break;
                cancel.ThrowIfCancellationRequested();
                if (parameters.MaxMessages > 0 && state.Sent >= parameters.MaxMessages) break;

                var contact = job.Contacts[i];
                var key = ContactKey(contact);
                if (state.ProcessedContactIds.Contains(key))
                {
                    state.NextIndex = i + 1;
                    continue;
                }

                var destination = Destination(contact);
                if ((parameters.SendOnlyToValid && contact.Status != ContactStatus.Valid) ||
                    (parameters.IgnoreDuplicates && !seen.Add(destination)))
                {
                    state.Skipped++;
                    Complete(state, i, key, contact, "Ignorado", null);
                    continue;
                }
                seen.Add(destination);

                Report(SendingState.Sending, contact.Name);
                var phone = Digits(contact.Ddd) + Digits(contact.Phone);
                int? envioId;
                try
                {
                    envioId = await _accountService.TryReserveSendSlotAsync(
                        contaId, assinaturaId, job.CampaignId ?? 0, contact.ListaNomeId ?? 0, instanceName,
                        contact.Name, phone, null, _accountService.CurrentSendLimit, cancel);
                }
                catch (InvalidOperationException ex)
                {
                    await FailAsync(ex.Message);
                    return;
                }

                if (envioId is null)
                {
                    await FailAsync("Limite de envios do plano atingido. O envio foi interrompido.");
                    return;
                }

                var message = CampaignMessageSubstituter.Substitute(job.MessageBody, contact)
                    .Replace("\r\n", "\n").Replace("\r", "\n");

                SendResultStatus result = SendResultStatus.Failed;
                try
                {
                    for (var attempt = 0; attempt <= Math.Max(0, parameters.MaxRetries); attempt++)
                    {
                        result = await _api.SendMessageAsync(job.Port, destination, message, job.Attachments, authToken, cancel);
                        if (result is SendResultStatus.Sent or SendResultStatus.Pending or SendResultStatus.Unauthorized)
                            break;
                    }
                }
                catch (OperationCanceledException)
                {
                    await CloseReservationAsync(envioId.Value, "FALHA", 3, "Envio cancelado");
                    throw;
                }

                switch (result)
                {
                    case SendResultStatus.Sent:
                        await CloseReservationAsync(envioId.Value, "ENVIADA", 2, null);
                        state.Sent++;
                        Complete(state, i, key, contact, "Enviado", null);
                        break;
                    case SendResultStatus.Pending:
                        // The instance only queued it: the reservation stays open until its result.
                        await UpdateEnvioStatusAsync(envioId.Value, 1, contaId, assinaturaId);
                        _pendingResults++;
                        Complete(state, i, key, contact, "Pendente", null);
                        break;
                    default:
                        var error = result == SendResultStatus.Unauthorized
                            ? "Instância recusou o token de autenticação."
                            : "Falha ao enviar mensagem.";
                        await CloseReservationAsync(envioId.Value, "FALHA", 3, error);
                        state.Failed++;
                        Complete(state, i, key, contact, "Falha", error);
                        if (result == SendResultStatus.Unauthorized)
                        {
                            await FailAsync(error);
                            return;
                        }
                        if (parameters.ErrorAction == ErrorAction.Stop)
                        {
                            SendingError?.Invoke(this, new SendingErrorEventArgs { JobId = job.Id, ErrorMessage = $"{error} Envio parado." });
                            i = job.Contacts.Count;
                            continue;
                        }
                        if (parameters.ErrorAction == ErrorAction.Pause)
                            _pauseRequested = true;
                        break;
                }

                sentThisRun++;
                if (parameters.AutoPauseAfter > 0 && sentThisRun % parameters.AutoPauseAfter == 0)
                    _pauseRequested = true;

                if (i < job.Contacts.Count - 1 && !_pauseRequested)
                {
                    var (min, max) = parameters.IntervaloParaJanela(null);
                    var seconds = max > 0 ? Random.Shared.Next(min, max + 1) : 0;
                    if (seconds > 0)
                    {
                        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancel, pause);
                        try { await Task.Delay(TimeSpan.FromSeconds(seconds), linked.Token); }
                        catch (OperationCanceledException) when (!cancel.IsCancellationRequested) { }
                    }
                }
            }

            if (_pauseRequested)
            {
                _elapsed.Stop();
                _paused = true;
                state.ProcessingState = SendingState.Paused.ToString();
                Persist();
                Report(SendingState.Paused);
                Log.Information("Envio {JobId}: pausado em {Index}/{Total}", job.Id, state.NextIndex, job.Contacts.Count);
                return;
            }

            await FinishAsync(cancelled: false);
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            await FinishAsync(cancelled: true);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Envio {JobId}: erro inesperado", job.Id);
            await FailAsync("Erro inesperado no envio.");
        }
    }

    private void Complete(SendingProgressState state, int index, string key, Contact contact, string status, string? error)
    {
        lock (_gate)
        {
            _records.Add(new SendingRecord
            {
                Timestamp = DateTime.UtcNow,
                ContactId = contact.Id,
                Name = contact.Name,
                Phone = contact.Phone,
                Status = status,
                Error = error,
            });
        }
        state.ProcessedContactIds.Add(key);
        state.NextIndex = index + 1;
        state.Pending = _job!.Contacts.Count - state.Sent - state.Failed - state.Skipped - _pendingResults;
        state.ProcessingState = SendingState.Sending.ToString();
        Persist();
        Report(SendingState.Sending, contact.Name);
    }

    private async Task FinishAsync(bool cancelled)
    {
        var job = _job!;
        var state = _state!;
        _elapsed.Stop();
        _paused = false;
        _pauseRequested = false;
        state.Pending = job.Contacts.Count - state.Sent - state.Failed - state.Skipped - _pendingResults;
        state.ProcessingState = (cancelled ? SendingState.Canceling : SendingState.Finished).ToString();
        DeletePersisted();
        Report(cancelled ? SendingState.Disabled : SendingState.Finished);

        if (job.CampaignId is not null && state.ContaId is int contaId && state.AssinaturaId is int assinaturaId)
        {
            try
            {
                await _history.AppendAsync(new CampaignExecutionRecord
                {
                    ContaId = contaId,
                    AssinaturaId = assinaturaId,
                    CampaignId = job.CampaignId.Value.ToString(),
                    CampaignName = job.CampaignName ?? string.Empty,
                    ExecutedAt = DateTime.UtcNow,
                    Total = job.Contacts.Count,
                    Sent = state.Sent,
                    Failed = state.Failed,
                });
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Envio {JobId}: falha ao gravar histórico da campanha", job.Id);
            }
        }

        Log.Information("Envio {JobId}: {Fim} — enviadas={Sent} falhas={Failed} ignoradas={Skipped} pendentes={Pending}",
            job.Id, cancelled ? "cancelado" : "concluído", state.Sent, state.Failed, state.Skipped, state.Pending);
        SendingCompleted?.Invoke(this, new SendingCompletedEventArgs
        {
            JobId = job.Id,
            TotalSent = state.Sent,
            TotalFailed = state.Failed,
            TotalSkipped = state.Skipped,
            TotalPending = state.Pending,
            WasCancelled = cancelled,
            Duration = _elapsed.Elapsed,
        });
    }

    private Task FailAsync(string message)
    {
        var job = _job!;
        _elapsed.Stop();
        _paused = false;
        _pauseRequested = false;
        _state!.ProcessingState = SendingState.Error.ToString();
        DeletePersisted();
        Report(SendingState.Error);
        Log.Warning("Envio {JobId}: interrompido — {Motivo}", job.Id, message);
        SendingError?.Invoke(this, new SendingErrorEventArgs { JobId = job.Id, ErrorMessage = message, IsFatal = true });
        return Task.CompletedTask;
    }

    private async Task CloseReservationAsync(int envioId, string status, int envioStatus, string? error)
    {
        try
        {
            await _accountService.UpdateConsumptionStatusAsync(envioId, status, error);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Envio: falha ao fechar reserva {EnvioId}", envioId);
        }
        await UpdateEnvioStatusAsync(envioId, envioStatus, _state!.ContaId ?? 0, _state.AssinaturaId);
    }

    private async Task UpdateEnvioStatusAsync(int envioId, int envioStatus, int contaId, int? assinaturaId)
    {
        if (assinaturaId is null) return;
        await _accountService.UpdateEnvioStatusAsync(contaId, assinaturaId.Value, envioId, envioStatus);
    }

    private async Task<string?> ResolveAuthTokenAsync(SendingJob job, CancellationToken ct)
    {
        var target = job.Targets?.FirstOrDefault(t =>
            string.Equals(t.InstanceId, job.InstanceId, StringComparison.OrdinalIgnoreCase) || t.Port == job.Port);
        if (!string.IsNullOrWhiteSpace(target?.AuthToken))
            return target.AuthToken;

        if (_detection is null)
            return null;

        // The instance's config.json holds the token its server checks on /send.
        var configs = await _detection.LoadInstalledConfigsAsync(ct);
        return configs.FirstOrDefault(c => c.Port == job.Port)?.AuthToken;
    }

    private void Report(SendingState current, string? contactName = null)
    {
        var job = _job;
        var state = _state;
        if (job is null || state is null) return;

        var total = job.Contacts.Count;
        var done = state.Sent + state.Failed + state.Skipped + _pendingResults;
        var elapsed = _elapsed.Elapsed;
        var speed = elapsed.TotalMinutes > 0 ? (state.Sent + state.Failed) / elapsed.TotalMinutes : 0;
        var (min, max) = (job.Parameters ?? new SendingParameters()).IntervaloParaJanela(null);
        var remaining = Math.Max(0, total - done);

        _progress = new SendingProgress
        {
            JobId = job.Id,
            Total = total,
            Sent = state.Sent,
            Pending = remaining,
            PendingResults = _pendingResults,
            Failed = state.Failed,
            Skipped = state.Skipped,
            Elapsed = elapsed,
            EstimatedRemaining = TimeSpan.FromSeconds(Math.Max(0, remaining - 1) * (min + max) / 2.0),
            SpeedPerMinute = speed,
            CurrentState = current,
            CurrentContactName = contactName,
        };

        try
        {
            ProgressChanged?.Invoke(this, new SendingProgressEventArgs { Progress = _progress });
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Envio {JobId}: falha no tratamento de progresso", job.Id);
        }
    }

    private void Persist()
    {
        if (_job is null || _state is null) return;
        try
        {
            _state.LastUpdatedAt = DateTime.UtcNow;
            lock (_gate)
            {
                var json = JsonSerializer.Serialize(new PersistedSend { Job = _job, State = _state }, JsonOptions);
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_stateFilePath))!);
                var tmp = _stateFilePath + ".tmp";
                File.WriteAllText(tmp, json);
                File.Move(tmp, _stateFilePath, overwrite: true);
            }
            LastPersistedState = _state;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Envio: falha ao gravar estado em {Path}", _stateFilePath);
        }
    }

    private PersistedSend? LoadPersisted()
    {
        try
        {
            if (!File.Exists(_stateFilePath)) return null;
            return JsonSerializer.Deserialize<PersistedSend>(File.ReadAllText(_stateFilePath), JsonOptions);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Envio: estado salvo ilegível em {Path}", _stateFilePath);
            return null;
        }
    }

    private void DeletePersisted()
    {
        try
        {
            if (File.Exists(_stateFilePath)) File.Delete(_stateFilePath);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Envio: falha ao apagar estado em {Path}", _stateFilePath);
        }
    }

    private static string ContactKey(Contact c) =>
        string.IsNullOrWhiteSpace(c.Id) ? Digits(c.Ddd) + Digits(c.Phone) : c.Id;

    private static string Digits(string? value) => ContactFieldValidator.NormalizePhone(value ?? string.Empty);

    /// <summary>Mesmo formato do agendamento: 55 + DDD + telefone, só dígitos.</summary>
    private static string Destination(Contact c) => "55" + Digits(c.Ddd) + Digits(c.Phone) + "@s.whatsapp.net";

    private sealed class PersistedSend
    {
        public SendingJob? Job { get; set; }
        public SendingProgressState? State { get; set; }
    }
}
