/*
 * Backs a dialog that creates or edits one schedule record, which links one campaign, one contact
 * list, a set of server instances and sending windows. The host may call ConfigureValidate, then
 * calls LoadForCreate or LoadForEdit to reset state and fill the selectable collections that the
 * view binds to. SaveAsync checks the selections in a fixed order, builds an Agendamento and
 * inserts or updates it through the repository. DeleteAsync confirms with the user, stops the
 * schedule through the scheduler if one was given, then deletes the record and its envio rows.
 * Success raises RequestClose with true and Cancel raises it with false, while failures set
 * ErrorText instead of throwing.
 */
using System.Collections.ObjectModel;
using Bellalio.Models;
using Bellalio.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace Bellalio.ViewModels;

public partial class AgendamentoEditorViewModel : ObservableObject
{
  private readonly IAgendamentoRepository _repository;
  private readonly IAccountService? _accountService;
  /// <summary>
  /// When this is null, the confirmation in DeleteAsync evaluates to false, so deletion does not go
  /// ahead.
  /// </summary>
  private readonly IDialogService? _dialogService;
  private readonly IToastService? _toastService;
  private readonly IAgendamentoSchedulerService? _scheduler;
  /// <summary>
  /// This is an extra campaign check set through ConfigureValidate. SaveAsync skips it while it is
  /// null.
  /// </summary>
  private Func<Campaign, bool>? _validateCampaign;
  /// <summary>
  /// These hold the campaign and list ids stored on the loaded record, not the current selection,
  /// so DeleteAsync removes envio rows for the record's own pair. Both are 0 in create mode.
  /// </summary>
  private int _editingCampanhaId;
  private int _editingListaNomeId;

  public AgendamentoEditorViewModel(
    IAgendamentoRepository repository,
    IAccountService? accountService = null,
    IDialogService? dialogService = null,
    IToastService? toastService = null,
    IAgendamentoSchedulerService? scheduler = null)
  {
    _repository = repository;
    _accountService = accountService;
    _dialogService = dialogService;
    _toastService = toastService;
    _scheduler = scheduler;
    // The view model is created once and reinitialised by each Load call, so bindings to this
    // property never see a new instance.
    ParametersViewModel = new SendingParametersViewModel();
    ParametersViewModel.Initialize(new SendingParameters());
  }

  public SendingParametersViewModel ParametersViewModel { get; }

  [ObservableProperty]
  private string _title = "Criar agendamento";

  [ObservableProperty]
  private string _saveButtonText = "Salvar Agendamento";

  [ObservableProperty]
  private int? _editingId;

  /// <summary>
  /// This is true only for a stored record with a positive id, and false in create mode where
  /// EditingId is null. It gates DeleteCommand and is re-announced by OnEditingIdChanged.
  /// </summary>
  public bool CanDelete => EditingId is > 0;

  [ObservableProperty]
  private ObservableCollection<InstanceSelectionItem> _instanceItems = new();

  [ObservableProperty]
  private ObservableCollection<Campaign> _campaigns = new();

  [ObservableProperty]
  private ObservableCollection<ContactList> _availableLists = new();

  [ObservableProperty]
  private Campaign? _selectedCampaign;

  [ObservableProperty]
  private ContactList? _selectedList;

  [ObservableProperty]
  private string _errorText = string.Empty;

  [ObservableProperty]
  private bool _hasError;

  /// <summary>
  /// The argument is true after a successful save or delete and false on cancel.
  /// </summary>
  public event EventHandler<bool>? RequestClose;

  public void ConfigureValidate(Func<Campaign, bool> validateCampaign)
  {
    _validateCampaign = validateCampaign;
  }

  public void LoadForCreate(
    IEnumerable<ServerInstanceViewModel> servers,
    IEnumerable<Campaign> campaigns,
    IEnumerable<ContactList> lists)
  {
    // Every field is reset because one instance may be loaded again after an earlier edit.
    EditingId = null;
    _editingCampanhaId = 0;
    _editingListaNomeId = 0;
    Title = "Criar agendamento";
    SaveButtonText = "Salvar Agendamento";
    SelectedCampaign = null;
    SelectedList = null;
    ErrorText = string.Empty;
    HasError = false;

    // Assigning a new collection runs OnInstanceItemsChanged, which subscribes to each item.
    InstanceItems = new ObservableCollection<InstanceSelectionItem>(
      servers.Select(s => new InstanceSelectionItem(s)));
    Campaigns = new ObservableCollection<Campaign>(campaigns);
    AvailableLists = new ObservableCollection<ContactList>(lists);
    ParametersViewModel.Initialize(new SendingParameters());
  }

  public void LoadForEdit(
    Agendamento agendamento,
    IEnumerable<ServerInstanceViewModel> servers,
    IEnumerable<Campaign> campaigns,
    IEnumerable<ContactList> lists)
  {
    EditingId = agendamento.Id;
    _editingCampanhaId = agendamento.CampanhaId;
    _editingListaNomeId = agendamento.ListaNomeId;
    Title = "Editar agendamento";
    SaveButtonText = "Atualizar Agendamento";
    ErrorText = string.Empty;
    HasError = false;

    // This case-insensitive set records which server ids already have a selected row. Two stored
    // instances that resolve to the same server then yield one row, and the second loop skips
    // these ids.
    var selectedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    var serverList = new List<InstanceSelectionItem>();

    foreach (var inst in agendamento.Instancias)
    {
      // Matching tries the id first, then a non-blank name, then a positive port. For example, a
      // stored instance with an unknown id but the name "Main" matches a server named "main".
      var server = servers.FirstOrDefault(s =>
        string.Equals(s.Id, inst.InstanceId, StringComparison.OrdinalIgnoreCase)) ??
        servers.FirstOrDefault(s =>
          !string.IsNullOrWhiteSpace(inst.Name) &&
          string.Equals(s.Name, inst.Name, StringComparison.OrdinalIgnoreCase)) ??
        servers.FirstOrDefault(s => inst.Port > 0 && s.Port == inst.Port);

      if (server != null)
      {
        if (!selectedIds.Add(server.Id))
          continue;

        serverList.Add(new InstanceSelectionItem(server) { IsSelected = true });
      }
      else
      {
        // An unmatched stored instance gets no row, so saving afterwards keeps only the instances
        // that did match.
        Log.Information(
          "SCR9F: instância do agendamento {Inst} não existe nesta máquina — não será marcada.",
          $"{inst.Name}({inst.InstanceId}:{inst.Port})");
      }
    }

    // Also show all instances that EXIST but are not selected
    foreach (var s in servers)
    {
      // Selected rows come first in their stored order, followed by the remaining servers in their
      // given order.
      if (!selectedIds.Contains(s.Id))
        serverList.Add(new InstanceSelectionItem(s) { IsSelected = false });
    }

    InstanceItems = new ObservableCollection<InstanceSelectionItem>(serverList);
    Campaigns = new ObservableCollection<Campaign>(campaigns);
    AvailableLists = new ObservableCollection<ContactList>(lists);

    // If the stored campaign or list is no longer offered, the selection stays null and SaveAsync
    // refuses to save until the user picks one.
    SelectedCampaign = Campaigns.FirstOrDefault(c => c.Id == agendamento.CampanhaId);
    SelectedList = AvailableLists.FirstOrDefault(l => l.ListaNomeId == agendamento.ListaNomeId);

    if (SelectedCampaign == null)
      Log.Warning("SCR9F: campanha {Id} não encontrada ao abrir edição.", agendamento.CampanhaId);
    if (SelectedList == null)
      Log.Warning("SCR9F: lista {Id} não encontrada ao abrir edição.", agendamento.ListaNomeId);

    // The windows are cloned so that edits in the parameters view don't touch the agendamento's
    // own list.
    ParametersViewModel.Initialize(new SendingParameters
    {
      Janelas = agendamento.Janelas.Select(j => j.Clone()).ToList(),
      TempoMedioSegundos = agendamento.TempoMedioSegundos
    });
    Log.Information(
      "SCR9F: LoadForEdit id={Id} campanha={Campanha} lista={Lista} instâncias={Inst} janelas={Janelas}",
      agendamento.Id,
      agendamento.CampanhaId,
      agendamento.ListaNomeId,
      serverList.Count(i => i.IsSelected),
      agendamento.Janelas.Count);
  }

  [RelayCommand]
  private void Cancel()
  {
    RequestClose?.Invoke(this, false);
  }

  [RelayCommand(CanExecute = nameof(CanDelete))]
  private async Task DeleteAsync()
  {
    // This check repeats the CanDelete condition because a direct call can skip CanExecute.
    if (_accountService == null || EditingId is not { } id || id <= 0)
      return;

    var contaId = _accountService.CurrentAccountId;
    var assinaturaId = _accountService.CurrentAssinaturaId;
    if (contaId <= 0 || assinaturaId is null)
    {
      ShowError("Conta/assinatura não disponível.");
      return;
    }

    var confirm =
      _dialogService != null &&
      _dialogService.ConfirmWithSimInput(
        "Excluir Agendamento",
        "Esta ação irá excluir o agendamento e os registros de envio (tabela envio) da campanha e da lista vinculadas. " +
        "Esta ação é irreversível. Deseja continuar?",
        "SCR9E");

    if (!confirm)
      return;

    try
    {
      // The stored record is read back and passed to PararAsync before deletion. If the read
      // returns null, deletion still goes ahead.
      if (_scheduler != null)
      {
        var ag = await _repository.GetAgendamentoByIdAsync(contaId, assinaturaId.Value, id);
        if (ag != null)
          await _scheduler.PararAsync(ag);
      }

      // The record is deleted before the envio rows. If the second call throws, the record is
      // already gone and only the error message is shown.
      await _repository.DeleteAgendamentoAsync(contaId, assinaturaId.Value, id);

      await _accountService.DeleteEnvioRecordsAsync(
        contaId,
        assinaturaId.Value,
        _editingCampanhaId,
        _editingListaNomeId);

      Log.Information(
        "SCR9E: agendamento {Id} excluído | envio campanha={Campanha} lista={Lista}",
        id,
        _editingCampanhaId,
        _editingListaNomeId);
      _toastService?.Success("Agendamento e envios relacionados excluídos.");
      RequestClose?.Invoke(this, true);
    }
    catch (Exception ex)
    {
      // The dialog stays open because RequestClose is not raised on failure.
      ShowError("Erro ao excluir agendamento.");
      Log.Error(ex, "Erro ao excluir agendamento/envios (SCR9E)");
    }
  }

  [RelayCommand]
  private async Task SaveAsync()
  {
    if (_accountService == null)
    {
      ShowError("Conta não disponível.");
      return;
    }

    var assinaturaId = _accountService.CurrentAssinaturaId;
    if (assinaturaId is null)
    {
      ShowError("Assinatura não disponível.");
      return;
    }

    // The checks run as instances, campaign, optional validator, list, then parameters. Only the
    // first failure shows its message.
    var selectedServers = InstanceItems.Where(i => i.IsSelected).Select(i => i.Server).ToList();
    if (selectedServers.Count == 0)
    {
      ShowError("Selecione pelo menos uma instância.");
      return;
    }

    if (SelectedCampaign == null)
    {
      ShowError("Selecione uma campanha.");
      return;
    }

    if (_validateCampaign != null && !_validateCampaign(SelectedCampaign))
    {
      ShowError("Campanha inválida. Ajuste em Campanhas (SCR7).");
      return;
    }

    if (SelectedList == null)
    {
      ShowError("Selecione uma lista.");
      return;
    }

    // TryBuildParameters returning false stops the save, and its out value is used only on
    // success.
    if (!ParametersViewModel.TryBuildParameters(out var parameters))
    {
      ShowError("Corrija os limites do agendamento antes de continuar.");
      return;
    }

    try
    {
      // Status is always set to Parado, so both inserted and updated records are stored stopped.
      // Inserts carry Id 0.
      var agendamento = new Agendamento
      {
        Id = EditingId ?? 0,
        ContaId = _accountService.CurrentAccountId,
        AssinaturaId = assinaturaId.Value,
        CampanhaId = SelectedCampaign.Id,
        ListaNomeId = SelectedList.ListaNomeId,
        Instancias = selectedServers.Select(s => new AgendamentoInstancia
        {
          InstanceId = s.Id,
          Port = s.Port,
          Name = s.Name
        }).ToList(),
        Janelas = parameters.Janelas.Select(j => j.Clone()).ToList(),
        TempoMedioSegundos = parameters.TempoMedioSegundos,
        Status = AgendamentoStatus.Parado
      };

      // Only a positive EditingId updates; null, zero or a negative id inserts.
      if (EditingId is { } idSave && idSave > 0)
      {
        agendamento.Id = idSave;
        Log.Information(
          "SCR9F: ATUALIZAR agendamento {Id} | campanha={Campanha} lista={Lista} | instâncias={Inst} | janelas={Janelas} | payload={Payload}",
          agendamento.Id,
          agendamento.CampanhaId,
          agendamento.ListaNomeId,
          string.Join(",", agendamento.Instancias.Select(i => $"{i.Name}:{i.Port}")),
          agendamento.Janelas.Count,
          agendamento.SerializeJanelas());
        await _repository.UpdateAgendamentoAsync(agendamento);
      }
      else
      {
        Log.Information(
          "SCR9F: INSERIR agendamento | campanha={Campanha} lista={Lista} | instâncias={Inst} | janelas={Janelas} | payload={Payload}",
          agendamento.CampanhaId,
          agendamento.ListaNomeId,
          string.Join(",", agendamento.Instancias.Select(i => $"{i.Name}:{i.Port}")),
          agendamento.Janelas.Count,
          agendamento.SerializeJanelas());
        await _repository.InsertAgendamentoAsync(agendamento);
      }

      // A successful save closes the dialog with true and shows no toast, unlike delete.
      RequestClose?.Invoke(this, true);
    }
    catch (Exception ex)
    {
      ShowError("Erro ao salvar agendamento.");
      Log.Error(ex, "Erro ao salvar agendamento no editor");
    }
  }

  /// <summary>
  /// Nothing here clears the message; only the Load methods reset ErrorText and HasError.
  /// </summary>
  private void ShowError(string message)
  {
    ErrorText = message;
    HasError = true;
  }

  partial void OnEditingIdChanged(int? value)
  {
    OnPropertyChanged(nameof(CanDelete));
    // The command's enabled state is cached, so it must be told that CanDelete changed.
    DeleteCommand.NotifyCanExecuteChanged();
  }

  partial void OnInstanceItemsChanged(ObservableCollection<InstanceSelectionItem> value)
  {
    foreach (var item in value)
    {
      // Each item's PropertyChanged re-announces HasSelectedInstances, so ticking a row updates
      // bindings that depend on it.
      item.PropertyChanged += (_, _) => OnPropertyChanged(nameof(HasSelectedInstances));
    }
    OnPropertyChanged(nameof(HasSelectedInstances));
  }

  /// <summary>
  /// This is recomputed on every read by scanning the current items.
  /// </summary>
  public bool HasSelectedInstances => InstanceItems.Any(i => i.IsSelected);
}
