using System.Collections.ObjectModel;
using Bellalio.Models;
using Bellalio.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Bellalio.ViewModels;

// SKELETON (lead's baseline): members callers use; issue 8 fills in the behaviour.
public partial class CampaignPreviewViewModel : ObservableObject
{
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
    }

    public event EventHandler? CloseRequested;
}
