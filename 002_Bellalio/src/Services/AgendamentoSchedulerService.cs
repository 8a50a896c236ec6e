/*
 * Runs a periodic scheduler that sends campaign messages to pending contacts, but only inside each
 * schedule's configured day and time windows and within each window's message quota. A 15-second
 * DispatcherTimer drives SafeTickAsync and TickAsync, which visit a snapshot of the registered
 * schedules. For each one, TickAgendamentoAsync checks instance availability, finds the current
 * window, and either runs EnviarNaJanelaAsync or pauses the schedule and records when the next
 * window starts. IniciarAsync, PararAsync and IndisponibilizarAsync change the per-schedule state,
 * which lives in dictionaries keyed by schedule Id and guarded by _gate. While any schedule is in
 * a started status, a power request and a heartbeat thread keep the machine from sleeping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Bellalio.Helpers;
using Bellalio.Models;
using Bellalio.ViewModels;
using Serilog;

namespace Bellalio.Services;

/// <summary>
/// Every per-schedule dictionary below is keyed by Agendamento.Id, and membership in _ativos is
/// what every step checks after an await. PararAsync can remove a schedule while a tick or a send
/// loop is suspended, so each step rechecks membership before continuing.
/// </summary>
public class AgendamentoSchedulerService : IAgendamentoSchedulerService, IDisposable
{
    private readonly IAgendamentoRepository _repository;
    private readonly ICampaignRepository _campaignRepository;
    /// <summary>
    /// When this is null, CarregarDadosEnvioAsync returns null, so nothing is sent.
    /// PersistStatusAsync also skips every write.
    /// </summary>
    private readonly IAccountService? _accountService;
    /// <summary>
    /// When this is null, EnviarNaJanelaAsync logs a warning and returns before loading any
    /// contacts.
    /// </summary>
    private readonly IServerApiService? _apiService;
    private readonly ISendingProcessorService? _processor;
    /// <summary>
    /// Created in the constructor but not started there. StartMonitor starts it, and StopMonitor
    /// and Dispose stop it.
    /// </summary>
    private readonly DispatcherTimer _timer;
    /// <summary>Ticks seguidos com instância indisponível antes de marcar o agendamento como Indisponível.</summary>
    private const int MaxFalhasDisponibilidade = 3;
    /// <summary>
    /// Lock object for the dictionaries and sets below. Awaits and outgoing calls happen outside
    /// it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Schedules that ticks evaluate. PararAsync and RemoverDosAtivos remove entries.
    /// IndisponibilizarAsync leaves the entry in place, so ticks keep checking whether the
    /// instances have recovered.
    /// </summary>
    private readonly Dictionary<int, Agendamento> _ativos = new();
    /// <summary>
    /// Sends that consumed quota in the current window occurrence. Sent and Failed results
    /// increment it; Pending results do not. It is reset to 0 whenever _chaveJanela changes.
    /// </summary>
    private readonly Dictionary<int, int> _enviadosNaJanela = new();
    /// <summary>
    /// Holds the date|day|start|end key of the window occurrence last sent in. IniciarAsync stores
    /// an empty string so that the first batch always sees a new key.
    /// </summary>
    private readonly Dictionary<int, string> _chaveJanela = new();
    /// <summary>Agendamentos que já tiveram pelo menos uma entrada em janela (para detectar "saiu").</summary>
    private readonly HashSet<int> _jaEntrouEmJanela = new();
    /// <summary>CTS por ID do agendamento — permite cancelar o envio individual ao parar.</summary>
    private readonly Dictionary<int, CancellationTokenSource> _ctsPorAgendamento = new();
    /// <summary>Próximo disparo previsto por agendamento (painel).</summary>
    private readonly Dictionary<int, DateTime?> _proximoEnvioEm = new();
    /// <summary>
    /// Number of envio records found at the last load. ObterProgresso uses it as the total when the
    /// window has no quota.
    /// </summary>
    private readonly Dictionary<int, int> _totalEnvio = new();
    /// <summary>
    /// Seeded at each load with the records whose status is 2 or 3. It then grows by one for each
    /// Sent or Failed result in the send loop.
    /// </summary>
    private readonly Dictionary<int, int> _processadosLista = new();
    /// <summary>
    /// Counts consecutive ticks whose availability check failed. A passing check removes the entry.
    /// </summary>
    private readonly Dictionary<int, int> _falhasDisponibilidade = new();
    /// <summary>Envios que o servidor enfileirou (Pending): o resultado real virá depois.</summary>
    private readonly HashSet<int> _aguardandoResultado = new();
    /// <summary>
    /// Replaced as a whole by SetServers, so readers that enumerate it work on a list that is not
    /// modified underneath them.
    /// </summary>
    private IReadOnlyList<ServerInstanceViewModel> _servers = Array.Empty<ServerInstanceViewModel>();
    /// <summary>
    /// When non-empty, this list replaces instance resolution in MontarAlvos and
    /// InstancesAvailable. Null and empty differ only in the servers-not-loaded guard at the start
    /// of TickAgendamentoAsync.
    /// </summary>
    private IReadOnlyList<SendingInstanceTarget>? _alvosDiretos;
    private bool _disposed;
    /// <summary>
    /// Reentrancy flag for SafeTickAsync: a tick that arrives while the previous one is still
    /// awaiting is skipped, not queued.
    /// </summary>
    private bool _ticking;
    /// <summary>
    /// A single flag shared by all schedules, so at most one send loop runs through
    /// TickAgendamentoAsync at a time.
    /// </summary>
    private bool _enviando;

    /// <summary>
    /// Only the two repositories are required. The other services are optional, and each missing
    /// one disables the step that uses it.
    /// </summary>
    public AgendamentoSchedulerService(
        IAgendamentoRepository repository,
        ICampaignRepository campaignRepository,
        IServerApiService? apiService = null,
        IAccountService? accountService = null,
        ISendingProcessorService? processor = null)
    {
        _repository = repository;
        _campaignRepository = campaignRepository;
        _apiService = apiService;
        _accountService = accountService;
        _processor = processor;

        // A DispatcherTimer raises Tick on the dispatcher thread that created it. Timer ticks
        // therefore interleave with UI calls at await points instead of running in parallel with
        // them.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        // The handler is an async lambda that the timer does not await, so overlapping ticks are
        // prevented only by the _ticking flag inside SafeTickAsync.
        _timer.Tick += async (_, _) => await SafeTickAsync();
    }

    /// <summary>Disparado quando o status de um agendamento muda.</summary>
    public event EventHandler<AgendamentoStatusChangedEventArgs>? StatusChanged;

    /// <summary>Disparado quando um envio individual é atualizado; a UI grava o status no banco.</summary>
    public event EventHandler<EnvioContatoEventArgs>? EnvioContatoAtualizado;

    /// <summary>Snapshot dos agendamentos ativos.</summary>
    public IReadOnlyList<Agendamento> Ativos
    {
        // Returns a copied list, so callers can enumerate it while ticks add or remove entries.
        get { lock (_gate) return _ativos.Values.ToList(); }
    }

    public void SetServers(IEnumerable<ServerInstanceViewModel> servers)
    {
        // A null argument becomes an empty list, so _servers is never null.
        _servers = servers?.ToList() ?? new List<ServerInstanceViewModel>();
        // Logs how many servers are Running with a connection status of "Conectado", the same
        // string that ConexaoUtilizavel requires.
        Log.Debug("Agendamento: SetServers total={Total} conectadas={Ok}", _servers.Count,
            _servers.Count(s => s.Status == ServerStatus.Running && string.Equals(s.ConnectionStatus, "Conectado", StringComparison.OrdinalIgnoreCase)));
    }

    public void SetAlvos(IEnumerable<SendingInstanceTarget>? alvos)
    {
        // Null clears the override. An empty list is stored as empty, and MontarAlvos and
        // InstancesAvailable treat that like no override.
        _alvosDiretos = alvos?.ToList();
        Log.Debug("Agendamento: SetAlvos total={Total}", _alvosDiretos?.Count ?? 0);
    }

    public void StartMonitor()
    {
        // After Dispose the timer is not restarted, so StartMonitor does nothing.
        if (_disposed) return;
        // Calling this again while the timer runs leaves it unchanged, so callers can invoke it on
        // every start or resume.
        if (!_timer.IsEnabled)
        {
            _timer.Start();
        }
    }

    /// <summary>
    /// Stops only the periodic ticks. Registered schedules, their tokens and the keep-awake state
    /// are left as they are.
    /// </summary>
    public void StopMonitor() => _timer.Stop();

    public async Task<Agendamento?> IniciarAsync(Agendamento agendamento, CancellationToken ct = default)
    {
        // Registers a schedule, or resumes it when it is already running. A fresh start sets the
        // status to Ativo, persists it, resets the window counters, replaces the cancellation
        // source and runs one tick at once. That tick can start a send batch before this method
        // returns.
        if (agendamento is null) throw new ArgumentNullException(nameof(agendamento));
        // The schedule is rebound to this machine's instances before the started check, so even
        // the resume path uses local Ids and ports.
        BindAgendamentoToLocalInstances(agendamento);
        bool jaEstavaAtivo;
        lock (_gate)
        {
            // Both conditions must hold. A schedule that is registered but in a status outside
            // Ativo, Pausado or Indisponivel goes through the full reset below.
            jaEstavaAtivo = _ativos.ContainsKey(agendamento.Id) && EhIniciado(agendamento.Status);
        }
        // INICIAR em agendamento JÁ Iniciado é no-op — mantém o progresso (_jaEntrouEmJanela,
        // _enviadosNaJanela, _ctsPorAgendamento).
        if (jaEstavaAtivo)
        {
            Log.Information("Agendamento {Id}: INICIAR ignorado — já Iniciado ({Status}). Progresso da janela preservado.",
                agendamento.Id, agendamento.Status);
            StartMonitor();
            SincronizarKeepAwake();
            // Resuming keeps the window counter, the entered-window flag and the existing
            // cancellation source, so quota already used in the current occurrence is not granted
            // again.
            return await RetomarMonitoramentoAsync(agendamento, ct);
        }

        Log.Information("Agendamento {Id}: INICIAR | status anterior={Status} | janelas={QtdJanelas} [{ListaJanelas}] | instâncias={Inst} | campanha={CampanhaId} lista={ListaId} | agora={Agora:yyyy-MM-dd HH:mm ddd}",
            agendamento.Id, agendamento.Status,
            agendamento.Janelas.Count,
            string.Join(" ; ", agendamento.Janelas.Select(j => $"{AgendamentoJanela.NomeDia(j.Dia)} {j.Inicio:hh\\:mm}-{j.Fim:hh\\:mm} max={j.MaxMensagens}")),
            string.Join(" , ", agendamento.Instancias.Select(i => $"{i.Name}({i.InstanceId}:{i.Port})")),
            agendamento.CampanhaId, agendamento.ListaNomeId, DateTime.Now);
        if (agendamento.Janelas.Any(j => j.IsAtiva && j.MaxMensagens > 0))
        {
            Log.Information("Agendamento {Id}: cotas por janela | {Cotas}", agendamento.Id,
                string.Join(" ; ", agendamento.Janelas.Where(j => j.IsAtiva).Select(j => $"{AgendamentoJanela.NomeDia(j.Dia)} {j.Inicio:hh\\:mm}-{j.Fim:hh\\:mm} max={j.MaxMensagens}")));
        }

        agendamento.Status = AgendamentoStatus.Ativo;
        // Status is written before the schedule is registered. PersistStatusAsync swallows its own
        // errors, so a failed write does not block the start.
        await PersistStatusAsync(agendamento, ct);

        lock (_gate)
        {
            _ativos[agendamento.Id] = agendamento;
            // The counter starts at 0, and the empty key guarantees that the first
            // EnviarNaJanelaAsync sees a new occurrence and writes the real key.
            _enviadosNaJanela[agendamento.Id] = 0;
            _chaveJanela[agendamento.Id] = string.Empty;
            // Clearing the entered flag means that leaving a window cannot pause this schedule
            // until it has been inside a window at least once since this start.
            _jaEntrouEmJanela.Remove(agendamento.Id);
            _proximoEnvioEm[agendamento.Id] = null;
            // _totalEnvio and _processadosLista are not cleared here. They are refreshed the next
            // time CarregarDadosEnvioAsync runs.
            _falhasDisponibilidade.Remove(agendamento.Id);
            // Cancela qualquer CTS anterior do mesmo agendamento e cria um novo
            if (_ctsPorAgendamento.TryGetValue(agendamento.Id, out var ctsAgendamentoAntigo))
            {
                // Cancelling the old source makes a send loop still holding its token stop at its
                // next cancellation check or during its delay.
                try { ctsAgendamentoAntigo.Cancel(); } catch { }
                ctsAgendamentoAntigo.Dispose();
            }
            // When the caller's token can be cancelled, the new source is linked to it, so
            // cancelling either one stops the sends. Otherwise only CancelarTrabalho or Dispose
            // can cancel it.
            var ctsAgendamento = ct.CanBeCanceled
                ? CancellationTokenSource.CreateLinkedTokenSource(ct)
                : new CancellationTokenSource();
            _ctsPorAgendamento[agendamento.Id] = ctsAgendamento;
        }

        StartMonitor();
        SincronizarKeepAwake();
        RaiseStatus(agendamento, "Agendamento iniciado.");

        // If another tick is already running, SafeTickAsync returns at once and this start is
        // evaluated only on the next timer tick.
        await SafeTickAsync();
        return agendamento;
    }

    /// <summary>
    /// Retoma o monitoramento de um agendamento SEM resetar o progresso (usado quando o
    /// utilizador abre o editor de um agendamento já Iniciado). Não reinicia CTS/_jaEntrou/_enviados.

    /// </summary>
    public async Task<Agendamento?> RetomarMonitoramentoAsync(Agendamento agendamento, CancellationToken ct = default)
    {
        // Re-registers a schedule and makes sure it has a cancellation source, without touching
        // its counters. The status change below happens only in memory. Nothing is persisted and
        // no StatusChanged event is raised.
        if (agendamento is null) throw new ArgumentNullException(nameof(agendamento));
        // These reads of the sets happen outside _gate and serve only the log line.
        Log.Information("Agendamento {Id}: RETOMAR monitoramento | status={Status} | jaEntrou={JaEntrou} | enviados={Enviados} | chave={Chave}",
            agendamento.Id, agendamento.Status,
            _jaEntrouEmJanela.Contains(agendamento.Id),
            _enviadosNaJanela.GetValueOrDefault(agendamento.Id),
            _chaveJanela.GetValueOrDefault(agendamento.Id) ?? string.Empty);
        // Only NaoConfigurado is promoted to Ativo. Pausado and Indisponivel are kept, and the
        // next tick decides the real status.
        if (agendamento.Status == AgendamentoStatus.NaoConfigurado)
        {
            agendamento.Status = AgendamentoStatus.Ativo;
        }

        lock (_gate)
        {
            _ativos[agendamento.Id] = agendamento;
            // An existing source is kept, so a send loop already running continues with the same
            // token.
            if (!_ctsPorAgendamento.ContainsKey(agendamento.Id))
            {
                _ctsPorAgendamento[agendamento.Id] = ct.CanBeCanceled
                    ? CancellationTokenSource.CreateLinkedTokenSource(ct)
                    : new CancellationTokenSource();
            }
        }

        StartMonitor();
        SincronizarKeepAwake();
        return agendamento;
    }

    /// <summary>
    /// "Parar" encerra o processo atual do agendamento. Após pausar, o operador deve
    /// iniciar o agendamento novamente quando quiser retomar.
    /// </summary>
    public async Task PararAsync(Agendamento agendamento, CancellationToken ct = default)
    {
        // A null schedule is ignored. The order matters: the work is cancelled first, so a running
        // batch stops at its next check or delay. The schedule is then removed from _ativos, so
        // the loop's membership check also fails.
        if (agendamento is null) return;

        Log.Information("Agendamento {Id}: PARAR | status anterior={Status} | jaEntrouEmJanela={JaEntrou} | ctsCancelado=true",
            agendamento.Id, agendamento.Status, _jaEntrouEmJanela.Contains(agendamento.Id));

        CancelarTrabalho(agendamento.Id);
        agendamento.Status = AgendamentoStatus.Parado;
        // Only the window and availability state is removed. Totals, processed counts and the set
        // of results awaiting confirmation stay as they are.
        RemoverDosAtivos(agendamento.Id);
        // Runs after the removal, so stopping the last started schedule releases the sleep block.
        SincronizarKeepAwake();
        // PararAsync persists Parado and raises the event after the in-memory state has already
        // changed, so a failed write does not keep the schedule running.
        await PersistStatusAsync(agendamento, ct);
        RaiseStatus(agendamento, "Agendamento parado.");
    }

    /// <summary>
    /// FALHA TEMPORÁRIA de infraestrutura (não operador): mostra "Indisponível" e para o envio
    /// em andamento, mas <b>não sobrescreve</b> o estado original (Ativo/Pausado). Assim
    /// "Parar" depois restaura o ciclo normal em vez de ficar preso. Não se aplica a parada
    /// manual do operador (nesse caso prevalece Pausado).
    /// </summary>
    public async Task IndisponibilizarAsync(Agendamento agendamento, CancellationToken ct = default)
    {
        // Cancels the running batch and removes its cancellation source, but keeps the schedule in
        // _ativos. Later ticks then retry availability, and TickAgendamentoAsync restores Ativo
        // once the check passes.
        if (agendamento is null) return;
        Log.Warning("Agendamento {Id}: DEGRADAÇÃO temporária | instâncias={Inst} | estadoOriginal={Original}",
            agendamento.Id,
            string.Join(" , ", agendamento.Instancias.Select(i => i.Name)),
            agendamento.Status);

        CancelarTrabalho(agendamento.Id);
        // NaoConfigurado is left unchanged. Every other status becomes Indisponivel in memory.
        if (agendamento.Status != AgendamentoStatus.NaoConfigurado)
        {
            agendamento.Status = AgendamentoStatus.Indisponivel;
        }
        // PersistStatusAsync writes Indisponivel to the repository as Ativo, so the stored status
        // stays a started one.
        await PersistStatusAsync(agendamento, ct);
        RaiseStatus(agendamento,
            "Falha temporária (instância/sistema). Estado original preservado. Parar encerra; Iniciar não se aplica enquanto Iniciado.");
    }

    /// <summary>
    /// Clears the state used for window tracking and availability counting under one lock, so a
    /// tick never sees a partial removal.
    /// </summary>
    private void RemoverDosAtivos(int agendamentoId)
    {
        lock (_gate)
        {
            _ativos.Remove(agendamentoId);
            _enviadosNaJanela.Remove(agendamentoId);
            _chaveJanela.Remove(agendamentoId);
            _jaEntrouEmJanela.Remove(agendamentoId);
            _proximoEnvioEm.Remove(agendamentoId);
            _falhasDisponibilidade.Remove(agendamentoId);
        }
    }

    /// <summary>
    /// Takes the source out under the lock, then cancels and disposes it outside the lock.
    /// Callbacks registered on the token run synchronously during Cancel, so they run without _gate
    /// held. Afterwards ObterTokenAgendamento returns the caller's token for schedules still
    /// registered, or an already-cancelled token for removed ones.
    /// </summary>
    private void CancelarTrabalho(int agendamentoId)
    {
        CancellationTokenSource? cts;
        lock (_gate)
        {
            _ctsPorAgendamento.TryGetValue(agendamentoId, out cts);
            _ctsPorAgendamento.Remove(agendamentoId);
            // Clears the panel's next-send time even when the schedule had no source. For a
            // schedule being stopped, RemoverDosAtivos then drops this entry.
            _proximoEnvioEm[agendamentoId] = null;
        }
        if (cts is null) return;
        try { cts.Cancel(); }
        catch (Exception ex)
        {
            Log.Debug(ex, "Agendamento {Id}: falha ao cancelar CTS", agendamentoId);
        }
        try { cts.Dispose(); } catch { }
    }

    /// <summary>
    /// These three statuses count as started. They decide whether a second start only resumes, and
    /// whether the machine is kept awake.
    /// </summary>
    private static bool EhIniciado(AgendamentoStatus status) =>
        status is AgendamentoStatus.Ativo
            or AgendamentoStatus.Pausado
            or AgendamentoStatus.Indisponivel;

    /// <summary>
    /// Handle from PowerCreateRequest. Zero means no request exists, and the heartbeat then relies
    /// only on SetThreadExecutionState.
    /// </summary>
    private nint _powerRequest = IntPtr.Zero;
    /// <summary>
    /// Only the thread that runs ManterAcordado and LiberarSuspensao reads and writes this flag.
    /// The heartbeat thread checks _keepAwakeHeartbeatOn instead.
    /// </summary>
    private bool _keepAwakeAtivo;
    private Thread? _keepAwakeThread;
    /// <summary>
    /// Declared volatile because LiberarSuspensao writes it on one thread while the heartbeat loop
    /// reads it on another.
    /// </summary>
    private volatile bool _keepAwakeHeartbeatOn;
    /// <summary>
    /// SetThreadExecutionState flags. ES_CONTINUOUS makes the setting persist on the calling thread
    /// until it is changed again. Passing it alone clears that thread's earlier requirements.
    /// </summary>
    private const uint EsContinuous = 0x80000000;
    private const uint EsSystemRequired = 0x00000001;
    private const uint EsAwayModeRequired = 0x00000040;
    /// <summary>Reaplica ES_SYSTEM_REQUIRED|AWAYMODE a cada N ms (evita Modern Standby ignorar ES_CONTINUOUS sozinho).</summary>
    private const int KeepAwakeHeartbeatMs = 30_000;

    /// <summary>
    /// SetThreadExecutionState acts per thread, so each thread that calls it holds its own
    /// requirement.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern uint SetThreadExecutionState(uint esFlags);

    /// <summary>
    /// POWER_REQUEST_TYPE values passed to PowerSetRequest and PowerClearRequest: 1 for system
    /// required, 2 for away mode.
    /// </summary>
    private const int PowerRequestSystemRequired = 1;
    private const int PowerRequestAwayModeRequired = 2;

    /// <summary>
    /// Sequential Unicode layout matching the context that PowerCreateRequest expects. With the
    /// simple-string flag, ReasonString is marshalled as a plain wide-character string.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct POWER_REQUEST_CONTEXT
    {
        public uint Version;
        public uint Flags;
        [MarshalAs(UnmanagedType.LPWStr)] public string ReasonString;
    }
    private const uint PowerRequestContextSimpleString = 0x1;

    /// <summary>
    /// Returns a handle that stays valid until it is closed. Both request types are set and cleared
    /// on this same handle.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint PowerCreateRequest(ref POWER_REQUEST_CONTEXT context);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool PowerSetRequest(nint requestHandle, int requestType);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool PowerClearRequest(nint requestHandle, int requestType);

    /// <summary>
    /// Impede o SO de suspender enquanto existir agendamento Iniciado. PowerRequest (sistema+away mode)
    /// + thread heartbeat que reaplica ES_SYSTEM_REQUIRED|AWAYMODE a cada 30s (Modern Standby).
    /// </summary>
    private void ManterAcordado()
    {
        // On repeat calls while active, ManterAcordado only refreshes the existing requests. On
        // the first call it creates the power request, sets both types and starts a background
        // heartbeat thread. The heartbeat starts even when the request cannot be created.
        if (_keepAwakeAtivo)
        {
            ReaplicarKeepAwake();
            return;
        }

        // True when at least one of the two request types was accepted. It is used only for the
        // log.
        bool powerRequestOk = false;
        try
        {
            var ctx = new POWER_REQUEST_CONTEXT
            {
                Version = 0,
                Flags = PowerRequestContextSimpleString,
                ReasonString = "Bellalio — agendamento de envios ativo",
            };
            _powerRequest = PowerCreateRequest(ref ctx);
            if (_powerRequest != IntPtr.Zero)
            {
                bool sys = PowerSetRequest(_powerRequest, PowerRequestSystemRequired);
                bool away = PowerSetRequest(_powerRequest, PowerRequestAwayModeRequired);
                // Either type succeeding is enough to report the request as working. Away mode can
                // be refused while system required is still granted.
                powerRequestOk = sys || away;
                Log.Information("Keep-awake: PowerCreateRequest handle={Handle} SystemRequired={Sys} AwayMode={Away}",
                    _powerRequest, sys, away);
            }
            else
            {
                Log.Warning("Keep-awake: PowerCreateRequest FALHOU (handle=0) — usando thread + SetThreadExecutionState.");
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Keep-awake: exceção ao criar PowerRequest");
        }

        // Set before the thread starts, so the loop's first condition check sees it as on.
        _keepAwakeHeartbeatOn = true;
        // A background thread does not keep the process alive at exit. Its SetThreadExecutionState
        // calls apply to this thread itself, which holds the requirement for as long as it runs.
        _keepAwakeThread = new Thread(KeepAwakeHeartbeatLoop)
        {
            IsBackground = true,
            Name = "BellalioKeepAwake"
        };
        _keepAwakeThread.Start();
        // Set only after the thread has started, so a second call takes the reapply path instead
        // of creating another thread.
        _keepAwakeAtivo = true;
        Log.Information("Keep-awake: ativo (PowerRequest={Power}, ES_SYSTEM|AWAYMODE + heartbeat {Ms}ms).",
            powerRequestOk ? "ok" : "indisponível", KeepAwakeHeartbeatMs);
    }

    private void KeepAwakeHeartbeatLoop()
    {
        // The loop checks its exit conditions only between sleeps, so after release or disposal it
        // can stay alive for up to 30 s before ending.
        while (_keepAwakeHeartbeatOn && !_disposed)
        {
            try
            {
                if (_powerRequest != IntPtr.Zero)
                {
                    PowerSetRequest(_powerRequest, PowerRequestSystemRequired);
                    PowerSetRequest(_powerRequest, PowerRequestAwayModeRequired);
                }
                // Reapplies the continuous requirement on the heartbeat thread, so even without a
                // power request the system stays awake while this thread runs.
                SetThreadExecutionState(EsContinuous | EsSystemRequired | EsAwayModeRequired);
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Keep-awake: heartbeat falhou");
            }

            // Sleeps for the heartbeat period, 30 000 ms.
            try { Thread.Sleep(KeepAwakeHeartbeatMs); }
            catch { /* ignora */ }
        }

        // On exit, the heartbeat clears its own thread's execution requirement before the thread
        // ends.
        try { SetThreadExecutionState(EsContinuous); } catch { /* ignora */ }
    }

    private void ReaplicarKeepAwake()
    {
        // Does nothing when keep-awake is inactive, so a release that has already happened is not
        // undone.
        if (!_keepAwakeAtivo) return;
        try
        {
            if (_powerRequest != IntPtr.Zero)
            {
                PowerSetRequest(_powerRequest, PowerRequestSystemRequired);
                PowerSetRequest(_powerRequest, PowerRequestAwayModeRequired);
            }
            // This call affects only the calling thread, normally the dispatcher thread that runs
            // the tick.
            SetThreadExecutionState(EsContinuous | EsSystemRequired | EsAwayModeRequired);
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Keep-awake: falha ao reaplicar bloqueio de suspensão");
        }
    }

    /// <summary>Libera o bloqueio de suspensão (ES_CONTINUOUS + PowerRequest).</summary>
    private void LiberarSuspensao()
    {
        // Does nothing when keep-awake is inactive. Stops the heartbeat, clears both request types
        // and resets the calling thread's execution state. The heartbeat thread clears its own
        // state when its loop exits.
        if (!_keepAwakeAtivo) return;
        _keepAwakeHeartbeatOn = false;
        try
        {
            if (_powerRequest != IntPtr.Zero)
            {
                PowerClearRequest(_powerRequest, PowerRequestSystemRequired);
                PowerClearRequest(_powerRequest, PowerRequestAwayModeRequired);
                // The handle is zeroed after clearing, so the heartbeat loop stops touching it on
                // its next pass.
                _powerRequest = IntPtr.Zero;
            }
            SetThreadExecutionState(EsContinuous);
            _keepAwakeAtivo = false;
            Log.Information("Keep-awake: suspensão liberada (plano de energia).");
        }
        catch (Exception ex)
        {
            // The flag is cleared even when releasing throws, so the next ManterAcordado builds a
            // new request instead of only reapplying.
            _keepAwakeAtivo = false;
            Log.Warning(ex, "Keep-awake: falha ao liberar suspensão do sistema");
        }
    }

    private void SincronizarKeepAwake()
    {
        bool algumIniciado;
        lock (_gate)
        {
            // One schedule in a started status is enough to hold the sleep block. Parado and
            // NaoConfigurado schedules do not count.
            algumIniciado = _ativos.Values.Any(a => EhIniciado(a.Status));
        }

        if (algumIniciado)
        {
            ManterAcordado();
        }
        else
        {
            LiberarSuspensao();
        }
    }

    /// <summary>
    /// Recupera o CTS ativo do agendamento para passar aos envios longos (ct original pode estar
    /// bound no fluxo do restore e não ser cancelado quando o usuário clica em Parar).
    /// </summary>
    private CancellationToken ObterTokenAgendamento(Agendamento ag, CancellationToken ct)
    {
        // Picks the token a send batch should watch. The schedule's own source comes first, so
        // Parar can stop a batch that received a caller token which never gets cancelled. A
        // schedule that is no longer registered gets an already-cancelled token, so every check
        // against it reports cancellation at once. Otherwise the caller's token is used.
        lock (_gate)
        {
            if (_ctsPorAgendamento.TryGetValue(ag.Id, out var cts)) return cts.Token;
            if (!_ativos.ContainsKey(ag.Id)) return TokenCancelado;
        }
        return ct;
    }

    public AgendamentoProgresso? ObterProgresso(int agendamentoId)
    {
        Agendamento? ag;
        int enviados;
        int total;
        int processados;
        DateTime? prox;
        lock (_gate)
        {
            // Only registered schedules have progress. Any other Id yields null.
            if (!_ativos.TryGetValue(agendamentoId, out ag))
            {
                return null;
            }

            enviados = _enviadosNaJanela.GetValueOrDefault(agendamentoId, 0);
            _proximoEnvioEm.TryGetValue(agendamentoId, out prox);
            total = _totalEnvio.GetValueOrDefault(agendamentoId, 0);
            processados = _processadosLista.GetValueOrDefault(agendamentoId, 0);
        }

        var agora = DateTime.Now;
        var j = ag.FindJanelaCorrente(agora);
        bool dentro = j is not null;
        int max;
        string janelaTxt;
        if (j is not null)
        {
            // A window without a quota shows list-wide progress instead. For example, 40 processed
            // of 100 records gives Processadas 40 and Total 100.
            max = j.MaxMensagens > 0 ? j.MaxMensagens : Math.Max(total, 0);
            if (j.MaxMensagens <= 0)
            {
                enviados = processados;
            }
            janelaTxt = $"{AgendamentoJanela.NomeDia(j.Dia)} {AgendamentoJanela.FormatHora(j.Inicio)}-{AgendamentoJanela.FormatHora(j.Fim)}";
            // When the quota is used up, for example 50 of 50, and no send is planned, the next
            // send time becomes the start of the next window.
            if (j.MaxMensagens > 0 && !(enviados < j.MaxMensagens) && prox is null)
            {
                var proxima = ag.FindProximaJanela(agora);
                prox = proxima?.Quando;
            }
        }
        else
        {
            var proxima = ag.FindProximaJanela(agora);
            prox = proxima?.Quando;
            janelaTxt = proxima is null
                ? string.Empty
                : $"{AgendamentoJanela.NomeDia(proxima.Value.Janela.Dia)} {AgendamentoJanela.FormatHora(proxima.Value.Janela.Inicio)}-{AgendamentoJanela.FormatHora(proxima.Value.Janela.Fim)}";
            // Outside a window, a next window with a quota shows that quota with 0 sent, for
            // example 0 of 20. Otherwise the list totals are shown.
            if (proxima is { Janela: { MaxMensagens: > 0 } pw })
            {
                max = pw.MaxMensagens;
                enviados = 0;
            }
            else
            {
                max = total;
                enviados = processados;
            }
        }

        return new AgendamentoProgresso
        {
            Processadas = enviados,
            Total = max,
            ProximoEnvioEm = prox,
            DentroDaJanela = dentro,
            JanelaDisplay = janelaTxt,
        };
    }

    public async Task TickAsync(CancellationToken ct = default)
    {
        // Does nothing after Dispose.
        if (_disposed) return;

        List<Agendamento> snapshot;
        lock (_gate)
        {
            // Works on a copy, so PararAsync or IniciarAsync can change _ativos while this loop
            // awaits.
            snapshot = _ativos.Values.ToList();
        }

        foreach (var ag in snapshot)
        {
            // Cancellation is checked between schedules, so a schedule that has already started
            // its turn runs to completion.
            if (ct.IsCancellationRequested) break;
            try
            {
                await TickAgendamentoAsync(ag, ct);
            }
            catch (Exception ex)
            {
                // A failure in one schedule is logged and the loop continues with the next one.
                Log.Warning(ex, "Falha ao avaliar agendamento {Id}", ag.Id);
            }
        }
    }

    private async Task SafeTickAsync()
    {
        // Because both ticks and starts arrive on the dispatcher thread, this flag is enough to
        // keep a second tick from starting while the first is suspended at an await.
        if (_ticking || _disposed) return;
        _ticking = true;
        try
        {
            // Refreshing keep-awake on every tick renews the power request and thread state
            // roughly every 15 s, on top of the 30 s heartbeat.
            SincronizarKeepAwake();
            await TickAsync();
        }
        finally
        {
            _ticking = false;
        }
    }

    /// <summary>
    /// Override de delay por mensagem (ms) usado em testes — null = usa intervalo aleatório do agendamento.
    /// </summary>
    internal static int? DelayMsOverride;

    private async Task TickAgendamentoAsync(Agendamento ag, CancellationToken ct)
    {
        lock (_gate)
        {
            // A schedule removed after the snapshot was taken is skipped.
            if (!_ativos.ContainsKey(ag.Id)) return;
        }

        // Sem servidores/alvos carregados, só segue se alguma instância tiver porta definida
        // (InstanciaProntaParaEnvio aceita Port>0 + AuthToken como fallback).
        if (_servers.Count == 0 && _alvosDiretos == null)
        {
            // All() returns true for an empty list, so a schedule with no instances also stops
            // here while no servers or targets are loaded.
            bool semPortaValida = ag.Instancias.All(i => i.Port <= 0);
            if (semPortaValida)
            {
                Log.Warning("Agendamento {Id}: TICK interrompido — servidores ainda não carregados (servers={Servers} alvos={Alvos}).",
                    ag.Id, _servers.Count, _alvosDiretos?.Count ?? 0);
                return;
            }
        }

        // Evaluates a schedule in steps. First it checks availability, counting failures. Then it
        // restores a degraded schedule and finds the current window. Inside a window it runs a
        // batch. Outside one it pauses the schedule, but only if it had already entered a window.
        if (!InstancesAvailable(ag, out var motivo))
        {
            int falhas;
            lock (_gate)
            {
                falhas = _falhasDisponibilidade.GetValueOrDefault(ag.Id) + 1;
                _falhasDisponibilidade[ag.Id] = falhas;
            }
            // The limit is 3. At one tick every 15 s, the first two failures only log. The third,
            // about 30 s after the first, marks the schedule Indisponivel. The counter keeps
            // growing until a check passes.
            if (falhas < MaxFalhasDisponibilidade)
            {
                Log.Warning("Agendamento {Id}: instância indisponível ({Motivo}) — tentativa {Falha}/{Max}. Aguardando.",
                    ag.Id, motivo, falhas, MaxFalhasDisponibilidade);
                return;
            }
            // A schedule that is already Indisponivel is not degraded again, which avoids repeated
            // writes and events on every failing tick.
            if (ag.Status != AgendamentoStatus.Indisponivel)
            {
                Log.Warning("Agendamento {Id}: TICK interrompido — instâncias indisponíveis ({Motivo}).", ag.Id, motivo);
                await IndisponibilizarAsync(ag, ct);
            }
            return;
        }

        lock (_gate)
        {
            // Any passing check resets the count, so only consecutive failures lead to
            // degradation.
            _falhasDisponibilidade.Remove(ag.Id);
        }

        // Se estava Indisponível (degradação transitória), restabelece o estado original
        // — o agendamento volta a avaliar e enviar normalmente. Nunca sobrescreve Parado.
        if (ag.Status == AgendamentoStatus.Indisponivel)
        {
            Log.Information("Agendamento {Id}: restabelecendo estado original Iniciado (degradação encerrada).", ag.Id);
            ag.Status = AgendamentoStatus.Ativo;
            lock (_gate)
            {
                if (!_ctsPorAgendamento.ContainsKey(ag.Id))
                {
                    // IndisponibilizarAsync removed the previous source, so a new standalone one
                    // is created here, not linked to any caller token.
                    _ctsPorAgendamento[ag.Id] = new CancellationTokenSource();
                }
            }
            await PersistStatusAsync(ag, ct);
            RaiseStatus(ag, "Estado original restabelecido (Iniciado).");
        }

        // A schedule without windows can never send. This error is logged again on every tick.
        if (ag.Janelas.Count == 0)
        {
            Log.Error("Agendamento {Id}: TICK interrompido — sem janelas válidas. Não é possível agendar envio.", ag.Id);
            return;
        }

        var now = DateTime.Now;
        var janela = ag.FindJanelaCorrente(now);
        Log.Information("Agendamento {Id}: TICK | janelas={Total} [{ListaJanelas}] | agora={Agora:yyyy-MM-dd HH:mm ddd} | janelaCorrente={Janela} | status={Status} | jaEntrou={JaEntrou} | enviadosNaJanela={Enviados}",
            ag.Id, ag.Janelas.Count,
            string.Join(" ; ", ag.Janelas.Select(j => $"{AgendamentoJanela.NomeDia(j.Dia)} {j.Inicio:hh\\:mm}-{j.Fim:hh\\:mm} max={j.MaxMensagens}")),
            now,
            janela is null ? "NãoAchou" : $"Achou {AgendamentoJanela.NomeDia(janela.Dia)} {janela.Inicio:hh\\:mm}-{janela.Fim:hh\\:mm}",
            ag.Status, _jaEntrouEmJanela.Contains(ag.Id), _enviadosNaJanela.GetValueOrDefault(ag.Id));

        if (janela is not null)
        {
            // Marca que ESTE agendamento foi (ao menos uma vez) dentro de janela.
            // Usado por "saiu da janela" detectar transições reais.
            lock (_gate)
            {
                // Rechecked after the earlier awaits because PararAsync may have removed the
                // schedule in the meantime.
                if (!_ativos.ContainsKey(ag.Id)) return; // pausado no meio do tick
                // Marks that this schedule has been inside a window, which later allows the
                // transition to Pausado when the window ends.
                _jaEntrouEmJanela.Add(ag.Id);
            }

            // Moves any started status other than Ativo, usually Pausado, back to Ativo when a
            // window opens.
            if (ag.Status != AgendamentoStatus.Ativo)
            {
                lock (_gate)
                {
                    if (!_ativos.ContainsKey(ag.Id)) return;
                }
                Log.Information("Agendamento {Id}: status {De} → Ativo (dentro da janela).", ag.Id, ag.Status);
                ag.Status = AgendamentoStatus.Ativo;
                await PersistStatusAsync(ag, ct);
                RaiseStatus(ag, "Janela de envio ativa.");
            }

            lock (_gate)
            {
                if (!_ativos.ContainsKey(ag.Id)) return;
            }
            // EnviarNaJanelaAsync is awaited inside the tick, so timer ticks are already skipped
            // for the whole batch. This flag also blocks a direct TickAsync call from starting a
            // second batch.
            if (_enviando)
            {
                Log.Debug("Agendamento {Id}: envio em andamento, aguarda.", ag.Id);
                return;
            }

            try
            {
                _enviando = true;
                // The batch can last most of the window because of the delays between messages.
                // Other schedules are evaluated only after it returns.
                await EnviarNaJanelaAsync(ag, janela, ct);
            }
            finally
            {
                _enviando = false;
            }
            return;
        }

        bool jaEntrou;
        // The membership check and the entered-flag read happen under one lock, so both reflect
        // the same moment.
        lock (_gate) { if (!_ativos.ContainsKey(ag.Id)) return; jaEntrou = _jaEntrouEmJanela.Contains(ag.Id); }
        // "Saiu da janela" → calcula e exibe a PRÓXIMA janela.
        AtualizarProximoParaProximaJanela(ag);
        // A schedule started outside its windows stays Ativo until it first enters one. After
        // that, every exit from a window sets it to Pausado.
        if (jaEntrou && ag.Status == AgendamentoStatus.Ativo)
        {
            lock (_gate) { if (!_ativos.ContainsKey(ag.Id)) return; }
            Log.Information("Agendamento {Id}: status Ativo → Pausado (saiu da janela).", ag.Id);
            ag.Status = AgendamentoStatus.Pausado;
            await PersistStatusAsync(ag, ct);
            RaiseStatus(ag, "Saiu da janela de envio. Aguardando a próxima.");
        }
        else
        {
            Log.Debug("Agendamento {Id}: fora de janela (jaEntrou={JaEntrou}). Aguardando a janela.", ag.Id, jaEntrou);
        }
    }

    private async Task EnviarNaJanelaAsync(Agendamento ag, AgendamentoJanela janela, CancellationToken ct)
    {
        // Token do agendamento (vinculado a ObterTokenAgendamento) — permite cancelar ao clicar em Parar.
        var agToken = ObterTokenAgendamento(ag, ct);

        // Revalida que ESTAMOS dentro da janela NO EXATO instante deste envio. Sem isso, um envio
        // atrasado pode disparar fora da janela que o operador configurou.
        var nowAgora = DateTime.Now;
        // The window is compared by day, start and end, so only the same window counts. Since the
        // tick has already awaited, the clock may have moved past the end, and a neighbouring
        // window would carry a different quota.
        var janelaAtual = ag.FindJanelaCorrente(nowAgora);
        if (janelaAtual is null || janelaAtual.Dia != janela.Dia || janelaAtual.Inicio != janela.Inicio || janelaAtual.Fim != janela.Fim)
        {
            Log.Information("Agendamento {Id}: ENVIO cancelado — fora da janela programada ({Dia} {Inicio}-{Fim}).",
                ag.Id, AgendamentoJanela.NomeDia(janela.Dia), janela.Inicio.ToString(@"hh\:mm"), janela.Fim.ToString(@"hh\:mm"));
            return;
        }
        Log.Information("Agendamento {Id}: ENVIAR_NA_JANELA | janela={Dia} {Inicio}-{Fim} max={Max} | campanha={CampanhaId} lista={ListaId}",
            ag.Id, AgendamentoJanela.NomeDia(janela.Dia),
            janela.Inicio.ToString(@"hh\:mm"), janela.Fim.ToString(@"hh\:mm"), janela.MaxMensagens,
            ag.CampanhaId, ag.ListaNomeId);

        // Reseta contador caso a janela tenha "rolado" (novo dia ou nova ocorrência).
        var chaveAtual = $"{nowAgora:yyyy-MM-dd}|{janela.Dia}|{janela.Inicio:hh\\:mm}|{janela.Fim:hh\\:mm}";
        lock (_gate)
        {
            // A missing key and a changed key are treated alike: the key is stored and the counter
            // restarts at 0.
            if (!_chaveJanela.TryGetValue(ag.Id, out var chaveAnterior) || chaveAnterior != chaveAtual)
            {
                _chaveJanela[ag.Id] = chaveAtual;
                _enviadosNaJanela[ag.Id] = 0;
                Log.Information("Agendamento {Id}: nova ocorrência de janela ({Chave}) — contador zerado.",
                    ag.Id, chaveAtual);
            }
        }

        int enviadosNaJanela;
        lock (_gate) { enviadosNaJanela = _enviadosNaJanela.GetValueOrDefault(ag.Id); }
        // Cota da ocorrência atual já atingida — no-op silencioso.
        if (janela.MaxMensagens > 0 && enviadosNaJanela >= janela.MaxMensagens)
        {
            Log.Information("Agendamento {Id}: cota da janela {Chave} já concluída — aguardando próxima.", ag.Id, chaveAtual);
            AtualizarProximoParaProximaJanela(ag);
            return;
        }

        if (_apiService is null)
        {
            Log.Warning("Agendamento {Id}: IServerApiService ausente.", ag.Id);
            return;
        }

        // Uses the schedule token, so a Parar during loading cancels the repository calls that
        // honour it.
        var dados = await CarregarDadosEnvioAsync(ag, agToken);
        if (dados is null)
        {
            Log.Warning("Agendamento {Id}: dados de envio não carregados (conta/campanha).", ag.Id);
            return;
        }
        var (campanha, pendentes) = dados.Value;
        // No pending contacts clears the next-send time. The schedule stays registered and checks
        // again on each tick.
        if (pendentes.Count == 0)
        {
            Log.Warning("Agendamento {Id}: nenhum contato pendente — fim do ciclo.", ag.Id);
            lock (_gate) _proximoEnvioEm[ag.Id] = null;
            return;
        }

        // Targets are rebuilt for each batch, so changes made through SetServers or SetAlvos take
        // effect from the next batch.
        var alvos = MontarAlvos(ag);
        if (alvos.Count == 0)
        {
            Log.Warning("Agendamento {Id}: nenhuma instância alvo válida.", ag.Id);
            return;
        }

        // The batch size is the remaining quota capped by the pending contacts. For example, quota
        // 60 with 45 sent and 100 pending sends 15. Without a quota, every pending contact is
        // sent.
        var max = janela.MaxMensagens > 0 ? Math.Min(pendentes.Count, janela.MaxMensagens - enviadosNaJanela) : pendentes.Count;
        Log.Information("Agendamento {Id}: INÍCIO do envio SCR7A | {Qtd} contato(s) | saldoCota={Saldo}/{MaxJanela} | pendentes={Pendentes} | enviadosNaJanela={Enviados} | alvos={Alvos} | token0={TemToken}",
            ag.Id, max,
            janela.MaxMensagens > 0 ? janela.MaxMensagens - enviadosNaJanela : pendentes.Count,
            janela.MaxMensagens, pendentes.Count, enviadosNaJanela,
            string.Join(" , ", alvos.Select(a => $"{a.Name}(:{a.Port})")),
            !string.IsNullOrWhiteSpace(alvos[0].AuthToken) ? "sim" : "NÃO");

        // Each iteration checks cancellation, registration, the same window and instance readiness
        // before sending. Any failed check ends the batch, and the remaining contacts wait for a
        // later tick.
        try
        {
            for (int i = 0; i < max; i++)
            {
                // Token do CTS do agendamento — cancelado quando o usuário clica em Parar.
                agToken.ThrowIfCancellationRequested();

                lock (_gate)
                {
                    if (!_ativos.ContainsKey(ag.Id))
                    {
                        Log.Information("Agendamento {Id}: ENVIO_INTERROMPIDO (não está mais em Ativos).", ag.Id);
                        return;
                    }
                }

                // Revalida janela a cada contato (alguém pode ter pausado o agendamento no meio do envio)
                var agoraInterno = DateTime.Now;
                var janelaAgora = ag.FindJanelaCorrente(agoraInterno);
                // Checked before every contact, so a batch that runs past the window's end stops
                // at the next contact instead of finishing its lot.
                if (janelaAgora is null
                    || janelaAgora.Dia != janela.Dia
                    || janelaAgora.Inicio != janela.Inicio
                    || janelaAgora.Fim != janela.Fim)
                {
                    Log.Information("Agendamento {Id}: ENVIO_INTERROMPIDO — saiu da janela (processadas={P}/{Max}).",
                        ag.Id, _enviadosNaJanela.GetValueOrDefault(ag.Id), janela.MaxMensagens);
                    AtualizarProximoParaProximaJanela(ag);
                    return;
                }

                var contato = pendentes[i];
                // Contacts are spread round-robin over the targets. With 3 targets, contact index
                // 4 goes to target 1.
                var alvo = alvos[i % alvos.Count];

                // An instance that is not ready ends the batch without touching the contact, so it
                // stays pending and no quota is used.
                if (!InstanciaProntaParaEnvio(alvo, out var motivoInstancia))
                {
                    Log.Information("Agendamento {Id}: envio adiado — {Motivo} | contato={Contato} | cota preservada ({Enviados}/{Max}).",
                        ag.Id, motivoInstancia, contato.Name, _enviadosNaJanela.GetValueOrDefault(ag.Id), janela.MaxMensagens);
                    RaiseStatus(ag, "Envio adiado: " + motivoInstancia);
                    return;
                }

                // A target without a token stops the batch, because the send call needs it for
                // authentication.
                if (string.IsNullOrWhiteSpace(alvo.AuthToken))
                {
                    Log.Warning("Agendamento {Id}: instância {Inst} SEM token — envio interrompido no contato {Contato}.",
                        ag.Id, alvo.Name, contato.Name);
                    RaiseStatus(ag, "Instância " + alvo.Name + " sem token de autenticação nesta máquina.");
                    return;
                }

                // Substitui placeholders da campanha ({{Nome}}, {{Telefone}}, {{PARM1}}, etc.).
                var messageText = CampaignMessageSubstituter.Substitute(campanha.MessageText, contato);
                // Normaliza quebras de linha para \n.
                messageText = messageText.Replace("\r\n", "\n").Replace("\r", "\n");

                // Non-digit characters are stripped, so a DDD of "(12)" becomes "12". An empty
                // value contributes nothing to the address.
                var ddd = new string((contato.Ddd ?? string.Empty).Where(char.IsDigit).ToArray());
                var fone = new string((contato.Phone ?? string.Empty).Where(char.IsDigit).ToArray());
                // The destination is the fixed prefix 55, then the digits, then the fixed address
                // suffix.
                var destination = "55" + ddd + fone + "@s.whatsapp.net";
                Log.Information("Agendamento {Id}: SEND [{Index}/{Total}] para={Destino} porta={Porta} inst={Inst} contato={Contato}",
                    ag.Id, i + 1, max, destination, alvo.Port, alvo.Name, contato.Name);

                lock (_gate)
                {
                    // Set to now so the panel shows a send in progress during the call.
                    _proximoEnvioEm[ag.Id] = DateTime.Now;
                }

                SendResultStatus resultado;
                try
                {
                    resultado = await _apiService.SendMessageAsync(
                        alvo.Port,
                        destination,
                        messageText,
                        campanha.Attachments,
                        alvo.AuthToken,
                        agToken);
                }
                catch (OperationCanceledException)
                {
                    // Token do agendamento (Parar) ou do envio — sai do loop sem reporter Failed.
                    Log.Information("Agendamento {Id}: ENVIO_INTERROMPIDO pelo Parar (HTTP cancelado).", ag.Id);
                    // Cancellation is rethrown and not recorded as Failed, so the contact keeps
                    // its pending status.
                    throw;
                }
                catch (Exception sendEx)
                {
                    Log.Warning(sendEx, "Agendamento {Id}: exceção ao enviar para {Destino}", ag.Id, destination);
                    // When the exception came from an instance that is now down, the contact is
                    // left untouched and the batch stops. Otherwise the attempt is recorded as
                    // Failed and counts toward the quota.
                    if (!InstanciaProntaParaEnvio(alvo, out var motivoFalha))
                    {
                        Log.Information("Agendamento {Id}: envio adiado — {Motivo} | cota preservada ({Enviados}/{Max}).",
                            ag.Id, motivoFalha, _enviadosNaJanela.GetValueOrDefault(ag.Id), janela.MaxMensagens);
                        RaiseStatus(ag, "Envio adiado: " + motivoFalha);
                        return;
                    }
                    resultado = SendResultStatus.Failed;
                }

                // Writes the result to the repository and raises EnvioContatoAtualizado before any
                // quota bookkeeping.
                await AtualizarStatusEnvioAsync(contato, resultado, agToken, ag.Id);

                // Pending NÃO conta na cota: o servidor apenas enfileirou e o real resultado
                // (Sent/Failed) virá por mensagem-status.
                if (resultado == SendResultStatus.Pending)
                {
                    lock (_gate)
                    {
                        // Remembering the envio Id makes CarregarDadosEnvioAsync skip this
                        // contact, even though its stored status 1 would otherwise make it pending
                        // again.
                        if (int.TryParse(contato.Id, out var envioId)) _aguardandoResultado.Add(envioId);
                    }
                    Log.Information("Agendamento {Id}: resultado Pending para {Destino} — não consome cota.",
                        ag.Id, destination);
                    // A Pending result ends the whole batch, and the remaining contacts are picked
                    // up by a later tick.
                    return;
                }

                lock (_gate)
                {
                    // Sent and Failed results both consume quota and count as processed.
                    _enviadosNaJanela[ag.Id] = _enviadosNaJanela.GetValueOrDefault(ag.Id) + 1;
                    _processadosLista[ag.Id] = _processadosLista.GetValueOrDefault(ag.Id) + 1;
                }
                Log.Information("Agendamento {Id}: RESULTADO {Resultado} para {Destino} | enviadosNaJanela={Enviados}/{Max}",
                    ag.Id, resultado, destination, _enviadosNaJanela.GetValueOrDefault(ag.Id), janela.MaxMensagens);

                // Delay antes da próxima mensagem (exceto após a última).
                if (i < max - 1)
                {
                    var (minSec, maxSec) = ag.IntervaloAleatorioParaTempoMedio();

                    // Distribui o envio ao longo do horário da janela: intervalo aleatório em
                    // torno de duração_janela / cota (±20%). Com cota 59/60min → ~36-48 s entre
                    // envios, espalhando pela janela inteira em vez de queimar a cota de uma vez.
                    if (janela.MaxMensagens > 0 && janela.DuracaoSegundos > 0)
                    {
                        // Spreads the quota over the window's length. For example, 3600 s and
                        // quota 30 give a 120 s mean and a random delay between 96 and 144 s.
                        int mediaSeg = Math.Max(1, janela.DuracaoSegundos / janela.MaxMensagens);
                        minSec = Math.Max(1, (int)(mediaSeg * 0.8));
                        maxSec = Math.Max(minSec, (int)(mediaSeg * 1.2));
                    }

                    // Em teste, o override (ms) substitui o intervalo aleatório.
                    var delayMs = DelayMsOverride is int overrideMs
                        ? overrideMs
                        : (minSec <= 0 ? 0 : Random.Shared.Next(minSec, maxSec + 1) * 1000);

                    // Cota por ocorrência + GRID NATURAL POR FIM REAL da janela: o tempo
                    // disponível é o tempo até `Fim` em HORA REAL. Se o delay nominal for maior
                    // que o tempo restante dividido pelos envios que faltam, COMPRIME o intervalo
                    // para que a cota caiba inteira até `Fim`.
                    if (janela.MaxMensagens > 0)
                    {
                        // The end is taken as today's date plus the window's Fim.
                        var fimJanela = DateTime.Today + janela.Fim;
                        if (fimJanela <= DateTime.Now)
                        {
                            Log.Information("Agendamento {Id}: janela encerrada durante o lote — interrompe antes do próximo envio.", ag.Id);
                            AtualizarProximoParaProximaJanela(ag);
                            return;
                        }
                        // Counts the sends still to come in this batch after the current one. With
                        // max 15 and i at 4, 10 remain.
                        int faltam = (max - i) - 1; // envios restantes em ESTE lote
                        if (faltam > 0)
                        {
                            const int margemMs = 2000; // margem de segurança antes do Fim
                            // Uses the time left minus a 2 s margin. For example, 600 000 ms left
                            // gives 598 000 ms, and with 10 sends left the cap is 59 800 ms, so a
                            // random 120 000 ms delay shrinks to 59 800 ms.
                            int restanteMs = Math.Max(0, (int)(fimJanela - DateTime.Now).TotalMilliseconds - margemMs);
                            int espacadoMaxMs = restanteMs / faltam;
                            if (delayMs > espacadoMaxMs)
                            {
                                Log.Information("Agendamento {Id}: comprimindo intervalo {De}ms → {Ate}ms para caber a cota na janela (faltam={Faltam}, restanteMs={Restante}).",
                                    ag.Id, delayMs, espacadoMaxMs, faltam, restanteMs);
                                delayMs = Math.Max(0, espacadoMaxMs);
                            }
                        }
                    }

                    Log.Debug("Agendamento {Id}: aguardando {Ms}ms até a próxima mensagem.", ag.Id, delayMs);
                    if (delayMs > 0)
                    {
                        lock (_gate)
                        {
                            // Shows the planned next send on the panel while the delay runs.
                            _proximoEnvioEm[ag.Id] = DateTime.Now.AddMilliseconds(delayMs);
                        }
                        // The delay observes the schedule token, so Parar ends the wait at once
                        // with a cancellation exception.
                        await Task.Delay(delayMs, agToken);
                    }
                    else
                    {
                        lock (_gate)
                        {
                            _proximoEnvioEm[ag.Id] = DateTime.Now;
                        }
                    }
                }
            }

            var totalProcessado = _enviadosNaJanela.GetValueOrDefault(ag.Id);
            // Warns only when enough contacts were loaded to fill the quota. A batch limited by
            // too few pending contacts is not reported as incomplete.
            if (janela.MaxMensagens > 0 && totalProcessado < janela.MaxMensagens && pendentes.Count >= janela.MaxMensagens)
            {
                Log.Warning("Agendamento {Id}: cota da janela incompleta | processadas={Processadas}/{Max} | pendentesCarregados={Pendentes} | lote={Lote}.",
                    ag.Id, totalProcessado, janela.MaxMensagens, pendentes.Count, max);
            }
            Log.Information("Agendamento {Id}: FIM do ciclo de envio na janela | processadas={Processadas}/{Max}.", ag.Id, totalProcessado, janela.MaxMensagens);
        }
        catch (OperationCanceledException)
        {
            Log.Information("Agendamento {Id}: ENVIO_INTERROMPIDO pelo Parar.", ag.Id);
        }
        finally
        {
            lock (_gate)
            {
                // Checked so the finally step does not re-add an entry for a schedule that Parar
                // has already removed.
                if (_ativos.ContainsKey(ag.Id))
                {
                    _proximoEnvioEm[ag.Id] = null;
                }
            }
        }
    }

    /// <summary>Calcula o início da próxima janela e grava no snapshot para UI/progresso.</summary>
    private void AtualizarProximoParaProximaJanela(Agendamento ag)
    {
        // Null when the schedule has no upcoming window, which clears the panel's next-send time.
        var proximaJanela = ag.FindProximaJanela(DateTime.Now);
        lock (_gate)
        {
            _proximoEnvioEm[ag.Id] = proximaJanela?.Quando;
        }
    }

    /// <summary>
    /// Busca campanha + contatos pendentes (envio_status 0/1, enviar=S) no banco.
    /// Se a tabela `envio` estiver vazia, copia da lista via CopyListToEnvio. Conta/assinatura
    /// vêm do IAccountService.
    /// </summary>
    /// <returns>Tupla com Campanha + contatos pendentes, ou null se não carregou.</returns>
    private async Task<(Campaign Campanha, List<Contact> Pendentes)?> CarregarDadosEnvioAsync(Agendamento ag, CancellationToken ct)
    {
        // Loads the schedule's campaign and its pending contacts. It returns null when the account
        // service, account, subscription or campaign is missing.
        if (_accountService is null)
        {
            Log.Warning("Agendamento {Id}: IAccountService ausente.", ag.Id);
            return null;
        }

        var contaId = _accountService.CurrentAccountId;
        var assinaturaId = _accountService.CurrentAssinaturaId;
        // Needs a positive account Id and a subscription Id.
        if (contaId <= 0 || assinaturaId is null)
        {
            Log.Warning("Agendamento {Id}: conta/assinatura inválidas (conta={Conta} assinatura={Assinatura}).",
                ag.Id, contaId, assinaturaId);
            return null;
        }

        Log.Information("Agendamento {Id}: carregando envio | conta={Conta} assinatura={Assinatura} campanha={Campanha} lista={Lista}",
            ag.Id, contaId, assinaturaId, ag.CampanhaId, ag.ListaNomeId);

        var registros = await _accountService.GetEnvioRecordsAsync(contaId, assinaturaId.Value, ag.CampanhaId, ag.ListaNomeId, ct);
        // An empty envio table for this campaign and list is first filled from the list, then read
        // again.
        if (registros.Count == 0)
        {
            Log.Information("Agendamento {Id}: sem registros em envio — copiando lista...", ag.Id);
            var copiados = await _accountService.CopyListToEnvioAsync(contaId, assinaturaId.Value, ag.CampanhaId, ag.ListaNomeId, ct);
            Log.Information("Agendamento {Id}: CopyListToEnvio → {Copiados} linha(s).", ag.Id, copiados);
            registros = await _accountService.GetEnvioRecordsAsync(contaId, assinaturaId.Value, ag.CampanhaId, ag.ListaNomeId, ct);
        }

        Log.Information("Agendamento {Id}: envio carregado | total={Total} | detalhes={Detalhes}",
            ag.Id, registros.Count,
            string.Join(" ; ", registros.Take(15).Select(r => $"#{r.Id} st={r.EnvioStatus} env={r.Enviar} fone={r.DestinatarioFone}")));

        // Aceita também registros que já estão em status 1 (Pending) mas sem resultado real —
        // podem ser órfãos de um tick anterior onde o envio falhou/cancelou silenciosamente.
        // Os que o servidor já enfileirou (resultado Pending) não são enviados de novo.
        int[] aguardando;
        // Copied under the lock so the filter below can run without holding _gate.
        lock (_gate) aguardando = _aguardandoResultado.ToArray();
        // Pending means stored status 0 or 1, not awaiting a queued result, and an Enviar flag of
        // "S" in any case. The record Id is kept as text in Contact.Id and parsed back when the
        // status is written.
        var pendentes = registros
            .Where(r => r.EnvioStatus <= 1 && !aguardando.Contains(r.Id) && string.Equals(r.Enviar, "S", StringComparison.OrdinalIgnoreCase))
            .Select(e => new Contact
            {
                Id = e.Id.ToString(),
                ListaNomeId = e.ListaNomeId,
                Name = e.DestinatarioNome,
                Phone = e.DestinatarioFone,
                Ddd = e.DestinatarioDdd,
                DddId = e.DestinatarioDddId,
                Parm1 = e.Parm1, Parm2 = e.Parm2, Parm3 = e.Parm3, Parm4 = e.Parm4, Parm5 = e.Parm5,
                Status = ContactStatus.Valid,
            })
            .ToList();

        lock (_gate)
        {
            // The totals are refreshed even when no contact is pending or the campaign is missing,
            // so the panel shows the latest counts.
            _totalEnvio[ag.Id] = registros.Count;
            _processadosLista[ag.Id] = registros.Count(r => r.EnvioStatus is 2 or 3);
        }

        if (pendentes.Count == 0)
        {
            Log.Warning("Agendamento {Id}: envio sem pendentes (registros={Total}). Status distintos={Status}",
                ag.Id, registros.Count,
                string.Join(",", registros.Select(r => r.EnvioStatus).Distinct()));
        }

        var campanhas = await _campaignRepository.LoadAsync(assinaturaId.Value, ct);
        // The campaign is matched by Id among the subscription's campaigns. A missing match
        // returns null, so the batch is skipped.
        var campanha = campanhas.FirstOrDefault(c => c.Id == ag.CampanhaId);
        if (campanha is null)
        {
            Log.Warning("Agendamento {Id}: campanha {CampanhaId} não encontrada (total campanhas={Total}).",
                ag.Id, ag.CampanhaId, campanhas.Count);
            return null;
        }
        Log.Information("Agendamento {Id}: campanha OK \"{Nome}\" | pendentes={Pendentes} | anexos={Anexos}",
            ag.Id, campanha.Name, pendentes.Count, campanha.Attachments?.Count ?? 0);
        return (campanha, pendentes);
    }

    /// <summary>
    /// Resolve a instância local da máquina para uma instância do agendamento.
    /// Prioridade: Id exato → Name → Port (fallback legado).
    /// </summary>
    private ServerInstanceViewModel? ResolveLocalServer(AgendamentoInstancia inst)
    {
        // Tries each key in turn and returns the first match. For example, a stale Id with a
        // matching name resolves by name, and only when both miss is the port used.
        if (!string.IsNullOrWhiteSpace(inst.InstanceId))
        {
            var byId = _servers.FirstOrDefault(
                s => string.Equals(s.Id, inst.InstanceId, StringComparison.OrdinalIgnoreCase));
            if (byId is not null) return byId;
        }

        if (!string.IsNullOrWhiteSpace(inst.Name))
        {
            var byName = _servers.FirstOrDefault(
                s => string.Equals(s.Name, inst.Name, StringComparison.OrdinalIgnoreCase));
            if (byName is not null) return byName;
        }

        if (inst.Port > 0)
        {
            var byPort = _servers.FirstOrDefault(s => s.Port == inst.Port);
            if (byPort is not null) return byPort;
        }

        return null;
    }

    /// <summary>
    /// A token from the server's configuration takes precedence. Otherwise the displayed token is
    /// used, which may itself be blank.
    /// </summary>
    private static string? ResolveAuthToken(ServerInstanceViewModel server)
    {
        var cfgToken = server.Config?.AuthToken;
        if (!string.IsNullOrWhiteSpace(cfgToken)) return cfgToken;
        return server.DisplayAuthToken;
    }

    /// <summary>
    /// Keeps servers that report running, and any server whose status is not Stopped, Starting,
    /// Error or Crashed. It does not check the connection or the token.
    /// </summary>
    private List<ServerInstanceViewModel> GetLocalReadyServers() =>
        _servers
            .Where(s => s.IsRunning || s.Status == ServerStatus.Running
                || s.Status is not (ServerStatus.Stopped or ServerStatus.Starting or ServerStatus.Error or ServerStatus.Crashed))
            .ToList();

    private static SendingInstanceTarget ToTarget(ServerInstanceViewModel server, AgendamentoInstancia? original = null)
    {
        var token = ResolveAuthToken(server);
        var id = server.Id;
        // The server's own port and name come first, with the schedule's values as fallbacks. For
        // example, a server on port 0 inherits the schedule's port.
        var port = server.Port > 0 ? server.Port : original?.Port ?? 0;
        var name = !string.IsNullOrWhiteSpace(server.Name) ? server.Name : original?.Name ?? server.Id;
        return new SendingInstanceTarget(id, port, name, token);
    }

    /// <summary>
    /// Vincula o agendamento às instâncias LOCAIS desta máquina (Id/Name/Port), preservando o Id
    /// da origem quando ela existe aqui. Sem isso, o agendamento aponta para instâncias de outra
    /// máquina e o worker local não consegue iniciar o envio automático.
    /// </summary>
    public void BindAgendamentoToLocalInstances(Agendamento agendamento)
    {
        // Rewrites the schedule's instance list with this machine's server Ids, ports and names.
        // Unresolved instances are dropped. When none resolve, every ready local server is used,
        // and the list is replaced only when the result is not empty.
        if (agendamento is null || agendamento.Instancias.Count == 0) return;

        var bound = new List<AgendamentoInstancia>();
        foreach (var inst in agendamento.Instancias)
        {
            var local = ResolveLocalServer(inst);
            if (local is null)
            {
                Log.Information(
                    "Agendamento {Id}: instância {Original} não local — sem equivalente (Id/Name/Port).",
                    agendamento.Id,
                    $"{inst.Name}({inst.InstanceId}:{inst.Port})");
                continue;
            }

            if (!string.Equals(local.Id, inst.InstanceId, StringComparison.OrdinalIgnoreCase))
            {
                Log.Information(
                    "Agendamento {Id}: instância {Original} não local — usando {Local}(:{Port}).",
                    agendamento.Id,
                    $"{inst.Name}({inst.InstanceId}:{inst.Port})",
                    local.Name,
                    local.Port);
            }

            // Two schedule instances that resolve to the same server produce two entries.
            bound.Add(new AgendamentoInstancia
            {
                InstanceId = local.Id,
                Port = local.Port > 0 ? local.Port : inst.Port,
                Name = string.IsNullOrWhiteSpace(local.Name) ? inst.Name : local.Name,
            });
        }

        if (bound.Count == 0)
        {
            // Used only when nothing resolved, so an instance list that was created on another
            // machine still gets local servers.
            foreach (var fallback in GetLocalReadyServers())
            {
                Log.Information(
                    "Agendamento {Id}: sem instância do agendamento nesta máquina — usando local {Local}({Id}:{Port}).",
                    agendamento.Id, fallback.Name, fallback.Id, fallback.Port);
                bound.Add(new AgendamentoInstancia
                {
                    InstanceId = fallback.Id,
                    Port = fallback.Port,
                    Name = fallback.Name ?? fallback.Id,
                });
            }
        }

        if (bound.Count > 0)
        {
            agendamento.Instancias = bound;
        }
    }

    private List<SendingInstanceTarget> MontarAlvos(Agendamento ag)
    {
        // Direct targets replace resolution entirely and are copied, so later SetAlvos calls do
        // not change the list of a running batch.
        if (_alvosDiretos is { Count: > 0 })
        {
            return _alvosDiretos.ToList();
        }

        var alvos = new List<SendingInstanceTarget>();
        foreach (var inst in ag.Instancias)
        {
            var local = ResolveLocalServer(inst);
            if (local is null)
            {
                Log.Warning("Agendamento {Id}: instância {Original} sem equivalente local — alvo ignorado.",
                    ag.Id, $"{inst.Name}({inst.InstanceId}:{inst.Port})");
                continue;
            }

            if (!string.Equals(local.Id, inst.InstanceId, StringComparison.OrdinalIgnoreCase))
            {
                Log.Information(
                    "Agendamento {Id}: instância {Original} não local — usando {Local}(:{Port}) token={TemToken}.",
                    ag.Id,
                    $"{inst.Name}({inst.InstanceId}:{inst.Port})",
                    local.Name,
                    local.Port,
                    !string.IsNullOrWhiteSpace(ResolveAuthToken(local)) ? "sim" : "NÃO");
            }

            alvos.Add(ToTarget(local, inst));
        }

        if (alvos.Count == 0)
        {
            // The fallback targets carry no schedule values, so their port and name come only from
            // the server.
            foreach (var local in GetLocalReadyServers())
            {
                Log.Information("Agendamento {Id}: usando instância local pronta {Local}({Id}:{Port}) token={TemToken}.",
                    ag.Id, local.Name, local.Id, local.Port,
                    !string.IsNullOrWhiteSpace(ResolveAuthToken(local)) ? "sim" : "NÃO");
                alvos.Add(ToTarget(local));
            }
        }

        return alvos;
    }

    /// <summary>Atualiza o status do envio no banco (envio_status: 1=Pending, 2=Sent, 3=Failed).</summary>
    private async Task AtualizarStatusEnvioAsync(Contact contato, SendResultStatus resultado, CancellationToken ct, int agendamentoId = 0)
    {
        // Maps the result to the stored codes: Sent becomes 2, Pending becomes 1, and anything
        // else becomes 3.
        var status = resultado switch
        {
            SendResultStatus.Sent => 2,
            SendResultStatus.Pending => 1,
            _ => 3,
        };

        if (_accountService is not null)
        {
            var assinatura = _accountService.CurrentAssinaturaId;
            if (assinatura is not null)
            {
                // Only numeric contact Ids can be written. Contacts built by
                // CarregarDadosEnvioAsync always carry the numeric record Id.
                if (int.TryParse(contato.Id, out var envioId))
                {
                    try
                    {
                        await _accountService.UpdateEnvioStatusAsync(_accountService.CurrentAccountId, assinatura.Value, envioId, status, ct);
                    }
                    catch (Exception ex)
                    {
                        // Write failures, including cancellation, are logged and not rethrown, so
                        // the batch reaches its next cancellation check.
                        Log.Warning(ex, "Falha ao atualizar envio {EnvioId}", envioId);
                    }
                }
            }
        }

        // Notifica a UI para atualizar o envio_status do contato.
        if (int.TryParse(contato.Id, out var contatoEnvioId))
        {
            try
            {
                // The handler is copied to a local, so an unsubscribe between the null check and
                // the call cannot cause a null call. Exceptions thrown by subscribers are
                // swallowed.
                var handler = EnvioContatoAtualizado;
                if (handler is null)
                {
                    return;
                }
                handler(this, new EnvioContatoEventArgs
                {
                    AgendamentoId = agendamentoId,
                    EnvioId = contatoEnvioId,
                    EnvioStatus = status,
                });
            }
            catch
            {
            }
        }
    }

    private bool InstancesAvailable(Agendamento ag, out string motivo)
    {
        motivo = string.Empty;
        // A schedule without instances is never available.
        if (ag.Instancias.Count == 0)
        {
            motivo = "Agendamento sem instâncias.";
            return false;
        }

        if (_alvosDiretos is { Count: > 0 })
        {
            // Every direct target must be ready. The first one that fails decides the reason.
            foreach (var alvo in _alvosDiretos)
            {
                if (!InstanciaProntaParaEnvio(alvo, out motivo))
                {
                    return false;
                }
            }
            return true;
        }

        var anyResolved = false;
        foreach (var inst in ag.Instancias)
        {
            // An instance that cannot be resolved records a reason but does not fail the check by
            // itself.
            var server = ResolveLocalServer(inst);
            if (server is null)
            {
                motivo = "Instância " + inst.Name + " não encontrada nesta máquina.";
                continue;
            }
            anyResolved = true;

            // Fails only when the server is not running and is in one of the four stopped or
            // starting statuses.
            if (!(server.IsRunning || server.Status == ServerStatus.Running)
                && server.Status is ServerStatus.Stopped or ServerStatus.Starting or ServerStatus.Error or ServerStatus.Crashed)
            {
                motivo = $"Instância {server.Name} indisponível (Status={server.Status}, IsRunning={server.IsRunning}).";
                return false;
            }

            if (!ConexaoUtilizavel(server, out var motivoConexao))
            {
                motivo = motivoConexao;
                return false;
            }

            // The token is checked here as well as in the send loop, so a missing token counts
            // toward degradation.
            if (string.IsNullOrWhiteSpace(ResolveAuthToken(server)))
            {
                motivo = "Instância " + server.Name + " sem token de autenticação nesta máquina.";
                return false;
            }
        }

        // When no instance resolved, any ready local server is enough, matching the fallback in
        // MontarAlvos. The reason can still hold an unresolved message when this returns true, and
        // callers read it only on false.
        if (!anyResolved && GetLocalReadyServers().Count == 0)
        {
            motivo = "Nenhuma instância local disponível nesta máquina.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Só considera utilizável a instância cuja conexão está "Conectado".
    /// </summary>
    private static bool ConexaoUtilizavel(ServerInstanceViewModel server, out string motivo)
    {
        // The status is trimmed and compared without regard to case, so " conectado " passes. A
        // null status becomes empty and fails.
        var conn = server.ConnectionStatus?.Trim() ?? string.Empty;
        if (string.Equals(conn, "Conectado", StringComparison.OrdinalIgnoreCase))
        {
            motivo = string.Empty;
            return true;
        }

        motivo = $"Instância {server.Name} sem conexão de envio (Conexão={conn}).";
        return false;
    }

    private bool InstanciaProntaParaEnvio(SendingInstanceTarget alvo, out string motivo)
    {
        // Looks up the server by Id only, because targets already carry the resolved local Id.
        var server = _servers.FirstOrDefault(
            s => string.Equals(s.Id, alvo.InstanceId, StringComparison.OrdinalIgnoreCase));
        if (server is null)
        {
            // A target with no matching server passes when it has a port and a token, so direct
            // targets can send before SetServers runs.
            if (alvo.Port > 0 && !string.IsNullOrWhiteSpace(alvo.AuthToken))
            {
                motivo = string.Empty;
                return true;
            }

            motivo = "Instância " + alvo.Name + " não encontrada nesta máquina.";
            return false;
        }

        // Unlike InstancesAvailable, this check lets Starting pass. Only the connection status can
        // still reject such a server.
        if (!server.IsRunning
            && server.Status is ServerStatus.Stopped or ServerStatus.Error or ServerStatus.Crashed)
        {
            motivo = $"Instância {server.Name} parada ({server.Status}).";
            return false;
        }

        return ConexaoUtilizavel(server, out motivo);
    }

    private async Task PersistStatusAsync(Agendamento ag, CancellationToken ct)
    {
        try
        {
            // Unsaved schedules, those with Id 0 or below, and a missing account service skip the
            // write.
            if (_accountService is null || ag.Id <= 0) return;
            // The stored subscription is the schedule's own when positive, otherwise the current
            // one, otherwise 0. Indisponivel is written as Ativo, so after a reload the schedule
            // is seen as started.
            await _repository.UpdateAgendamentoStatusAsync(
                _accountService.CurrentAccountId,
                ag.AssinaturaId > 0 ? ag.AssinaturaId : _accountService.CurrentAssinaturaId ?? 0,
                ag.Id,
                ag.Status == AgendamentoStatus.Indisponivel ? AgendamentoStatus.Ativo : ag.Status,
                ct);
            Log.Information("Agendamento {Id}: status gravado = {Status}", ag.Id, ag.Status == AgendamentoStatus.Indisponivel ? AgendamentoStatus.Ativo : ag.Status);
        }
        catch (Exception ex)
        {
            // Every failure is logged and swallowed, so callers carry on with the in-memory
            // status.
            Log.Warning(ex, "Falha ao persistir status do agendamento {Id}", ag.Id);
        }
    }

    private void RaiseStatus(Agendamento ag, string motivo)
    {
        try
        {
            // A subscriber that throws cannot interrupt a start, a stop or a send batch.
            StatusChanged?.Invoke(this, new AgendamentoStatusChangedEventArgs { Agendamento = ag, Motivo = motivo });
        }
        catch { /* notificação é best-effort */ }
    }

    public void Dispose()
    {
        // Repeat calls return at once.
        if (_disposed) return;
        _disposed = true;
        // The timer is stopped first, so no new tick starts during cleanup. SafeTickAsync and
        // TickAsync also return once _disposed is set.
        _timer.Stop();
        // Releasing the block also makes the heartbeat loop exit, both through its flag and
        // through _disposed.
        LiberarSuspensao();
        List<CancellationTokenSource> ctsSnapshot;
        lock (_gate)
        {
            // The sources are copied and cleared under the lock, then cancelled outside it.
            // Running batches stop at their next check or delay, and ObterTokenAgendamento then
            // returns the caller's token for schedules still registered.
            ctsSnapshot = _ctsPorAgendamento.Values.ToList();
            _ctsPorAgendamento.Clear();
        }
        foreach (var cts in ctsSnapshot)
        {
            try { cts.Cancel(); } catch { }
            try { cts.Dispose(); } catch { }
        }
    }

    // Token já cancelado, devolvido quando o agendamento não está mais ativo.
    private static readonly CancellationToken TokenCancelado = new CancellationToken(true);
}
