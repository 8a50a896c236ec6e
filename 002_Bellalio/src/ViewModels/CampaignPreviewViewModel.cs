using System.Collections.ObjectModel;
using Bellalio.Helpers;
using Bellalio.Models;
using Bellalio.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace Bellalio.ViewModels;

/// <summary>
/// "Testar Campanha": mostra a mensagem como ficará para o primeiro contato e envia um teste
/// para um telefone informado, pela instância escolhida.
/// </summary>
public partial class CampaignPreviewViewModel : ObservableObject
{
    private readonly IServerApiService _serverApiService;
    private readonly IToastService _toastService;
    private readonly IActionLogService _actionLog;
    private readonly IDbCredentialService _dbCredentialService;

    [ObservableProperty] private ObservableCollection<string> _dddList = new();
    [ObservableProperty] private string? _selectedDdd;
    [ObservableProperty] private ServerInstanceViewModel? _selectedServer;
    [ObservableProperty] private string _destinationPhone = string.Empty;
    [ObservableProperty] private string _statusMessage = string.Empty;

    public CampaignPreviewViewModel(
        IServerApiService serverApiService,
        IToastService toastService,
        IActionLogService actionLogService,
        IDbCredentialService dbCredentialService,
        string campaignName,
        string previewText,
        List<CampaignAttachment> attachments,
        ObservableCollection<ServerInstanceViewModel> availableServers,
        string messageText)
    {
        _serverApiService = serverApiService;
        _toastService = toastService;
        _actionLog = actionLogService;
        _dbCredentialService = dbCredentialService;
        CampaignName = string.IsNullOrWhiteSpace(campaignName) ? "Campanha sem nome" : campaignName;
        PreviewText = string.IsNullOrWhiteSpace(previewText) ? messageText : previewText;
        Attachments = attachments ?? new List<CampaignAttachment>();
        AvailableServers = availableServers ?? new ObservableCollection<ServerInstanceViewModel>();
        SelectedServer = AvailableServers.FirstOrDefault(s => s.IsActiveInstance) ?? AvailableServers.FirstOrDefault();
        _ = LoadDddsAsync();
    }

    public event EventHandler? CloseRequested;

    public string CampaignName { get; }
    public string PreviewText { get; }
    public List<CampaignAttachment> Attachments { get; }
    public bool HasAttachments => Attachments.Count > 0;
    public ObservableCollection<ServerInstanceViewModel> AvailableServers { get; }

    private async Task LoadDddsAsync()
    {
        try
        {
            DddList = new ObservableCollection<string>(await _dbCredentialService.GetDddListAsync());
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "SCR7B: falha ao carregar DDDs");
        }
    }

    [RelayCommand]
    private async Task SendTestAsync()
    {
        var digits = ContactFieldValidator.NormalizePhone(DestinationPhone);
        if (SelectedServer is null)
        {
            _toastService.Warning("Selecione uma instância.");
            return;
        }
        if (string.IsNullOrWhiteSpace(SelectedDdd) || digits.Length < 8)
        {
            _toastService.Warning("Informe o DDD e o telefone de destino.");
            return;
        }

        using var timer = _actionLog.BeginAction("SendCampaignTest", nameof(CampaignPreviewViewModel), SelectedServer.Id);
        StatusMessage = "Enviando teste...";
        try
        {
            var destination = "55" + SelectedDdd + digits + "@s.whatsapp.net";
            var token = SelectedServer.Config?.AuthToken;
            var result = await _serverApiService.SendMessageAsync(
                SelectedServer.Port, destination, PreviewText.Replace("\r\n", "\n"), Attachments, token);

            if (result is SendResultStatus.Sent or SendResultStatus.Pending)
            {
                StatusMessage = "Mensagem de teste enviada.";
                _toastService.Success("Mensagem de teste enviada.");
                timer.Complete();
            }
            else
            {
                StatusMessage = result == SendResultStatus.Unauthorized
                    ? "A instância recusou o token de autenticação."
                    : "Não foi possível enviar a mensagem de teste.";
                _toastService.Error(StatusMessage);
                timer.Cancel(StatusMessage);
            }
        }
        catch (Exception ex)
        {
            timer.Fail(ex);
            Log.Error(ex, "SCR7B: erro ao enviar teste da campanha");
            StatusMessage = "Erro ao enviar a mensagem de teste.";
            _toastService.Error(StatusMessage);
        }
    }

    [RelayCommand]
    private void Close() => CloseRequested?.Invoke(this, EventArgs.Empty);
}
