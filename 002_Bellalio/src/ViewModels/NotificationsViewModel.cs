/*
 * Shows the notification service's notifications and offers two actions: go to the subscription
 * screen, or launch an external updater. Notifications is the service's own collection instance,
 * and a CollectionChanged handler keeps HasNotifications and HasEmptyState current. UpdateSystem
 * takes version numbers from the first NewVersion notification and finds the updater executable
 * among fixed candidate paths. It then starts that updater as a separate process, and any failure
 * surfaces as a toast.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Bellalio.Helpers;
using Bellalio.Models; 
using Bellalio.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog; 

namespace Bellalio.ViewModels;

public partial class NotificationsViewModel : ObservableObject
{
    public const string ScreenCode = "SCRNT";

    private readonly INotificationService _notificationService;
    private readonly INavigationService _navigationService;
    private readonly IToastService _toastService;

    public ObservableCollection<AppNotification> Notifications { get; }
    public bool HasNotifications => Notifications.Count > 0;
    public bool HasEmptyState => Notifications.Count == 0;

    public NotificationsViewModel(
        INotificationService notificationService,
        INavigationService navigationService,
        IToastService toastService)
    {
        _notificationService = notificationService;
        _navigationService = navigationService;
        _toastService = toastService;
        // This shares the service's collection rather than copying it, so anything the service
        // adds or removes appears here directly.
        Notifications = _notificationService.Notifications;
        Notifications.CollectionChanged += (_, __) =>
        {
            OnPropertyChanged(nameof(HasNotifications));
            OnPropertyChanged(nameof(HasEmptyState));
        };
        // Raised once here because the collection may already hold items before any change event
        // fires.
        OnPropertyChanged(nameof(HasNotifications));
        OnPropertyChanged(nameof(HasEmptyState));
    }

    [RelayCommand]
    private async Task RenewSubscriptionAsync()
    {
        await _navigationService.NavigateToAsync<SubscriptionViewModel>();
    }

    [RelayCommand]
    private Task UpdateSystemAsync()
    {
        try
        {
            // Only the first NewVersion notification is used. Its CurrentVersion falls back to
            // ReleaseVersionInfo.VersaoA, but TargetVersion has no fallback. With no such
            // notification, toVersion is null and the warning toast is shown.
            var updateNotification = Notifications.FirstOrDefault(n => n.Kind == AppNotificationKind.NewVersion);
            var fromVersion = !string.IsNullOrWhiteSpace(updateNotification?.CurrentVersion)
                ? updateNotification!.CurrentVersion!
                : ReleaseVersionInfo.VersaoA;
            var toVersion = updateNotification?.TargetVersion;

            if (string.IsNullOrWhiteSpace(fromVersion) || string.IsNullOrWhiteSpace(toVersion))
            {
                _toastService.Warning("Versões para atualização não identificadas.");
                return Task.CompletedTask;
            }

            var updaterPath = ResolveUpdaterPath();
            if (updaterPath is null)
            {
                _toastService.Error("Bellalio.update.exe não encontrado na instalação.");
                return Task.CompletedTask;
            }

            // The same root is passed to the updater as --path and used as its working directory
            // if the updater path has no directory part.
            const string installRoot = @"C:\Bellalio";
            // The process is started and not awaited. The command completes at once whether or not
            // the updater runs successfully.
            Process.Start(new ProcessStartInfo
            {
                FileName = updaterPath,
                ArgumentList = { "--from", fromVersion, "--to", toVersion, "--path", installRoot },
                WorkingDirectory = Path.GetDirectoryName(updaterPath) ?? installRoot,
                UseShellExecute = true
            });

            Log.Information("Bellalio.update iniciado de {From} para {To} via SCRNT", fromVersion, toVersion);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Falha ao iniciar Bellalio.update a partir da SCRNT");
            _toastService.Error("Não foi possível iniciar o atualizador do sistema.");
        }

        return Task.CompletedTask;
    }

    private static string? ResolveUpdaterPath()
    {
        // Candidates are tried in order: the running executable's folder, the fixed install root,
        // then the AppDomain base directory.
        var candidates = new System.Collections.Generic.List<string>();

        var processDir = Path.GetDirectoryName(Environment.ProcessPath);
        if (!string.IsNullOrWhiteSpace(processDir))
        {
            candidates.Add(Path.Combine(processDir, "Bellalio.update.exe"));
        }

        candidates.Add(Path.Combine(@"C:\Bellalio", "Bellalio.update.exe"));
        candidates.Add(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Bellalio.update.exe"));

        // Duplicates are removed ignoring case, for example when the process runs from
        // C:\Bellalio. The first path that exists wins, and the result is null if none does.
        return candidates
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(File.Exists);
    }
}
