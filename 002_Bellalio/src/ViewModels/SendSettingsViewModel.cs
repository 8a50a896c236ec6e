using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using Bellalio.Models;
using Bellalio.Services;
using Bellalio.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Bellalio.ViewModels;

/// <summary>
/// Tela "Envio" (SCR9): agendamentos da assinatura em cards, editor de agendamento, início/parada
/// pelo agendador e os parâmetros de envio aplicados ao estado de envio.
/// </summary>
public partial class SendSettingsViewModel : ObservableObject, IDisposable
{
    private readonly IAgendamentoRepository _repository;
    private readonly IAgendamentoSchedulerService _scheduler;
    private readonly ICampaignRepository _campaignRepository;
    private readonly IContactListRepository _contactListRepository;
    private readonly IAccountService _accountService;
    private readonly ISendingStateService _sendingState;
    private readonly IToastService _toastService;
    private readonly IServiceProvider _serviceProvider;
    private readonly DispatcherTimer _progressTimer;
    private bool _disposed;

    [ObservableProperty] private ObservableCollection<ServerInstanceViewModel> _availableServers = new();
    [ObservableProperty] private ObservableCollection<AgendamentoCardItem> _agendamentos = new();
    [ObservableProperty] private bool _hasAgendamentos;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _parametersSummary = string.Empty;

    public SendSettingsViewModel(
        IAgendamentoRepository repository,
        IAgendamentoSchedulerService scheduler,
        ICampaignRepository campaignRepository,
        IContactListRepository contactListRepository,
        IAccountService accountService,
        ISendingStateService sendingState,
        IToastService toastService,
        IServiceProvider serviceProvider)
    {
        _repository = repository;
        _scheduler = scheduler;
        _campaignRepository = campaignRepository;
        _contactListRepository = contactListRepository;
        _accountService = accountService;
        _sendingState = sendingState;
        _toastService = toastService;
        _serviceProvider = serviceProvider;

        _scheduler.StatusChanged += OnSchedulerStatusChanged;
        // Cards show the countdown to the next send, so progress is read every second.
        _progressTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _progressTimer.Tick += (_, _) => RefreshProgress();
        UpdateParametersSummary();
    }

    partial void OnAvailableServersChanged(ObservableCollection<ServerInstanceViewModel> value)
    {
        _scheduler.SetServers(value);
    }

    [RelayCommand]
    private async Task LoadDataAsync()
    {
        var assinaturaId = _accountService.CurrentAssinaturaId;
        var contaId = _accountService.CurrentAccountId;
        if (contaId <= 0 || assinaturaId is null) return;

        IsLoading = true;
        try
        {
            _scheduler.SetServers(AvailableServers);
            _scheduler.StartMonitor();

            var lista = await _repository.GetAgendamentosAsync(contaId, assinaturaId.Value);
            var ativos = _scheduler.Ativos.ToDictionary(a => a.Id);
            var cards = new List<AgendamentoCardItem>();
            foreach (var ag in lista)
            {
                var atual = ag;
                if (ativos.TryGetValue(ag.Id, out var emExecucao))
                {
                    // The scheduler's own instance carries the live status.
                    emExecucao.CampanhaNome = ag.CampanhaNome;
                    emExecucao.ListaNome = ag.ListaNome;
                    emExecucao.GrupoNome = ag.GrupoNome;
                    atual = emExecucao;
                }
                else if (ag.Status is AgendamentoStatus.Ativo or AgendamentoStatus.Pausado)
                {
                    // Saved as started in an earlier session: the scheduler takes it up again.
                    atual = await _scheduler.IniciarAsync(ag) ?? ag;
                }
                cards.Add(new AgendamentoCardItem(atual));
            }

            Agendamentos = new ObservableCollection<AgendamentoCardItem>(cards);
            HasAgendamentos = cards.Count > 0;
            UpdateParametersSummary();
            RefreshProgress();
            _progressTimer.Start();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "SCR9: erro ao carregar agendamentos");
            _toastService.Error("Erro ao carregar agendamentos.");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private Task NovoAgendamentoAsync() => OpenEditorAsync(null);

    [RelayCommand]
    private Task EditarAgendamentoAsync(AgendamentoCardItem? card)
    {
        if (card is null || !card.CanEditar) return Task.CompletedTask;
        return OpenEditorAsync(card.Agendamento);
    }

    [RelayCommand]
    private async Task IniciarAsync(AgendamentoCardItem? card)
    {
        if (card is null || !card.CanIniciar) return;
        if (!_accountService.HasActiveSubscription)
        {
            _toastService.Warning("Sua assinatura está suspensa. Renove antes de continuar.");
            return;
        }

        try
        {
            _scheduler.SetServers(AvailableServers);
            var ag = await _scheduler.IniciarAsync(card.Agendamento);
            card.Refresh(ag ?? card.Agendamento);
            _toastService.Success("Agendamento iniciado.");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "SCR9: erro ao iniciar agendamento {Id}", card.Agendamento.Id);
            _toastService.Error("Erro ao iniciar agendamento.");
        }
    }

    [RelayCommand]
    private async Task PararAsync(AgendamentoCardItem? card)
    {
        if (card is null || !card.CanParar) return;
        try
        {
            await _scheduler.PararAsync(card.Agendamento);
            card.Refresh(card.Agendamento);
            _toastService.Show("Agendamento parado.", ToastType.Info);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "SCR9: erro ao parar agendamento {Id}", card.Agendamento.Id);
            _toastService.Error("Erro ao parar agendamento.");
        }
    }

    [RelayCommand]
    private void OpenParameters()
    {
        var vm = new SendingParametersViewModel();
        vm.Initialize(_sendingState.Parameters);
        var window = new Window
        {
            Title = "Parâmetros de envio",
            Width = 640,
            SizeToContent = SizeToContent.Height,
            MaxHeight = SystemParameters.WorkArea.Height * 0.9,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.CanResizeWithGrip,
            Owner = Application.Current.MainWindow,
            Content = new SendingParametersView { DataContext = vm }
        };

        vm.CloseRequested += (_, applied) =>
        {
            if (applied)
            {
                _sendingState.ApplyParameters(vm.BuildParameters());
                UpdateParametersSummary();
                _toastService.Success("Parâmetros de envio aplicados.");
            }
            window.Close();
        };
        window.ShowDialog();
    }

    private async Task OpenEditorAsync(Agendamento? agendamento)
    {
        var assinaturaId = _accountService.CurrentAssinaturaId;
        if (assinaturaId is null)
        {
            _toastService.Error("Assinatura não disponível.");
            return;
        }

        try
        {
            var campaigns = await _campaignRepository.LoadAsync(assinaturaId.Value);
            var lists = await _contactListRepository.GetListsAsync(assinaturaId.Value);
            var editor = _serviceProvider.GetRequiredService<AgendamentoEditorViewModel>();
            editor.ConfigureValidate(c => !string.IsNullOrWhiteSpace(c.MessageText));
            if (agendamento is null)
                editor.LoadForCreate(AvailableServers, campaigns, lists);
            else
                editor.LoadForEdit(agendamento, AvailableServers, campaigns, lists);

            var window = new AgendamentoEditorWindow(editor) { Owner = Application.Current.MainWindow };
            if (window.ShowDialog() == true)
                await LoadDataAsync();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "SCR9: erro ao abrir editor de agendamento");
            _toastService.Error("Erro ao abrir o editor de agendamento.");
        }
    }

    private void OnSchedulerStatusChanged(object? sender, AgendamentoStatusChangedEventArgs e)
    {
        if (_disposed) return;
        void Apply()
        {
            var card = Agendamentos.FirstOrDefault(c => c.Agendamento.Id == e.Agendamento.Id);
            if (card is null) return;
            e.Agendamento.CampanhaNome = card.Agendamento.CampanhaNome;
            e.Agendamento.ListaNome = card.Agendamento.ListaNome;
            e.Agendamento.GrupoNome = card.Agendamento.GrupoNome;
            card.Refresh(e.Agendamento);
        }

        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess()) Apply();
        else dispatcher.BeginInvoke(Apply);
    }

    private void RefreshProgress()
    {
        foreach (var card in Agendamentos)
        {
            var progresso = _scheduler.ObterProgresso(card.Agendamento.Id);
            if (progresso is null) card.MarcarParado();
            else card.AtualizarProgresso(progresso);
        }
    }

    private void UpdateParametersSummary()
    {
        var p = _sendingState.Parameters;
        var (min, max) = p.IntervaloParaJanela(null);
        ParametersSummary = $"Intervalo {min}–{max} s · até {(p.MaxMessages > 0 ? p.MaxMessages.ToString() : "∞")} mensagens · {p.MaxRetries} tentativa(s)";
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _progressTimer.Stop();
        _scheduler.StatusChanged -= OnSchedulerStatusChanged;
    }
}
