/*
 * Backs a WPF campaign editor where a user loads, creates, edits, saves and deletes message
 * campaigns for the current subscription, formats message text and attaches links or files. All
 * campaigns live in one in-memory list; the bound Campaigns collection is rebuilt from it after
 * each load, save or delete. The whole list is handed to the repository on save. Selecting a
 * campaign copies its fields into the editable properties, and each edit of MessageText recomputes
 * the character count, the over-limit flag and a preview filled from the first recipient contact.
 * Emoji, variable, link and preview dialogs are built in code and shown modally, and their results
 * are written back at the caret position that the view reports.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Bellalio.Helpers;
using Bellalio.Models;
using Bellalio.Services;
using Bellalio.Views;

namespace Bellalio.ViewModels;

public partial class MessageComposerViewModel : ObservableObject
{
    private readonly ICampaignRepository _campaignRepository;
    private readonly IActionLogService _actionLog;
    private readonly IServerApiService _serverApiService;
    private readonly IToastService _toastService;
    private readonly IDialogService _dialogService;
    private readonly IEmojiCatalogService _emojiCatalogService;
    private readonly INavigationService _navigationService;
    private readonly IDbCredentialService _dbCredentialService;
    private readonly IContactListRepository _contactListRepository;
    /// <summary>
    /// Optional dependency. When it is null, EnsureLicenseAsync returns false and every
    /// subscription lookup yields no value, so loading, saving, deleting and file attaching all
    /// stop early.
    /// </summary>
    private readonly IAccountService? _accountService;

    [ObservableProperty] private ObservableCollection<Campaign> _campaigns = new();
    [ObservableProperty] private Campaign? _selectedCampaign;
    [ObservableProperty] private string _campaignName = string.Empty;
    [ObservableProperty] private string _description = string.Empty;
    [ObservableProperty] private string _messageText = string.Empty;
    [ObservableProperty] private int _characterCount = 0;
    [ObservableProperty] private int _maxCharacters = 4096;
    [ObservableProperty] private bool _isMessageTooLong;
    [ObservableProperty] private string _previewText = string.Empty;
    [ObservableProperty] private int _cursorPosition;
    [ObservableProperty] private int _selectionStart;
    [ObservableProperty] private int _selectionLength;
    [ObservableProperty] private bool _hasAttachedFile;
    [ObservableProperty] private string _attachedFileName = string.Empty;
    [ObservableProperty] private string _attachedFileSize = string.Empty;
    [ObservableProperty] private bool _isAttachmentInvalid;
    [ObservableProperty] private string _attachmentErrorMessage = string.Empty;
    [ObservableProperty] private bool _isSaving;
    [ObservableProperty] private bool _saveSuccessful;
    [ObservableProperty] private string _statusMessage = string.Empty;
    [ObservableProperty] private string _statusSeverity = "Info";
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _hasCampaigns;
    [ObservableProperty] private string _lastModifiedDisplay = string.Empty;
    [ObservableProperty] private ObservableCollection<CampaignAttachment> _attachments = new();

    /// <summary>
    /// Master list of the subscription's campaigns. Campaigns is only a copy of it for binding, and
    /// SaveAsync always receives this whole list, so a new campaign must be added here before
    /// saving.
    /// </summary>
    private System.Collections.Generic.List<Campaign> _allCampaigns = new();
    /// <summary>
    /// Server list passed unchanged to the campaign test window opened by PreviewCampaignAsync.
    /// </summary>
    public ObservableCollection<ServerInstanceViewModel> AvailableServers { get; set; } = new();

    public MessageComposerViewModel(
        ICampaignRepository campaignRepository,
        IActionLogService actionLogService,
        IServerApiService serverApiService,
        IToastService toastService,
        IDialogService dialogService,
        IEmojiCatalogService emojiCatalogService,
        INavigationService navigationService,
        IDbCredentialService dbCredentialService,
        IContactListRepository contactListRepository,
        IAccountService? accountService = null)
    {
        _campaignRepository = campaignRepository;
        _actionLog = actionLogService;
        _serverApiService = serverApiService;
        _toastService = toastService;
        _dialogService = dialogService;
        _emojiCatalogService = emojiCatalogService;
        _navigationService = navigationService;
        _dbCredentialService = dbCredentialService;
        _contactListRepository = contactListRepository;
        _accountService = accountService;
    }

    /// <summary>
    /// Treats a missing account service and any exception thrown by the validation call the same
    /// way as an invalid license: it returns false and raises nothing. Callers decide whether to
    /// warn the user or to return silently.
    /// </summary>
    private async Task<bool> EnsureLicenseAsync()
    {
        if (_accountService is null) return false;
        try
        {
            return await _accountService.ValidateLicenseAsync();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Delegado chamado pela view para posicionar o cursor em um índice específico.</summary>
    public Action<int>? SetPendingCaret { get; set; }

    [RelayCommand]
    private async Task LoadCampaignsAsync()
    {
        // Returns without a toast when the license check fails, so the list simply stays as it
        // was.
        if (!await EnsureLicenseAsync()) return;
        
        using var timer = _actionLog.BeginAction("LoadCampaigns", nameof(MessageComposerViewModel));
        try
        {
            IsLoading = true;

            var assId = _accountService?.CurrentAssinaturaId;
            // The return inside try still runs the finally block, so IsLoading is reset to false
            // even when there is no subscription.
            if (!assId.HasValue) return; // no subscription context — show empty state

            _allCampaigns = await _campaignRepository.LoadAsync(assId.Value);
            // A fresh collection is assigned instead of mutating the old one, so the binding sees
            // one property change rather than many item events.
            Campaigns = new ObservableCollection<Campaign>(_allCampaigns);
            HasCampaigns = _allCampaigns.Count > 0;
            timer.Complete();
        }
        catch (Exception ex)
        {
            timer.Fail(ex);
            Serilog.Log.Error(ex, "Erro ao carregar campanhas");
            _toastService.Error("Erro ao carregar campanhas.");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>SCR7D — true when a campaign is selected and can be deleted.</summary>
    public bool CanDeleteCampaign => SelectedCampaign is not null && SelectedCampaign.Id > 0;

    /// <summary>
    /// The command is enabled only while CanDeleteCampaign holds. OnSelectedCampaignChanged
    /// refreshes it whenever the selection changes.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanDeleteCampaign))]
    private async Task DeleteCampaignAsync()
    {
        var campaign = SelectedCampaign;
        // Checks the selection again because the command can still be invoked directly. Campaigns
        // with Id 0 or below count as never stored and are not deleted.
        if (campaign is null || campaign.Id <= 0) return;

        var assId = _accountService?.CurrentAssinaturaId;
        if (!assId.HasValue) { _toastService.Error("Assinatura não disponível."); return; }

        // Requires typed confirmation through the dialog service with the screen code. Cancelling
        // leaves everything unchanged.
        if (!_dialogService.ConfirmWithSimInput(
            "Excluir Campanha",
            "Esta ação irá excluir a campanha selecionada e todos os seus anexos de forma irreversível. Deseja continuar?",
            "SCR7D"))
            return;

        try
        {
            await _campaignRepository.DeleteCampaignAsync(assId.Value, campaign.Id);
            // Only runs after the repository call succeeds, so a failed delete keeps the campaign
            // in both lists. Removal matches by Id rather than by reference.
            _allCampaigns.RemoveAll(c => c.Id == campaign.Id);
            Campaigns = new ObservableCollection<Campaign>(_allCampaigns);
            HasCampaigns = _allCampaigns.Count > 0;
            // Setting the selection to null also runs OnSelectedCampaignChanged, which clears the
            // editor fields and refreshes the delete command state.
            SelectedCampaign = null;
            CampaignName = string.Empty;
            Description = string.Empty;
            MessageText = string.Empty;
            Attachments = new ObservableCollection<CampaignAttachment>();
            UpdateAttachmentState();
            LastModifiedDisplay = string.Empty;
            _toastService.Success("Campanha e anexos excluídos.");
            Serilog.Log.Information("SCR7D: campanha {Id} excluída com anexos", campaign.Id);
        }
        catch (Exception ex)
        {
            _toastService.Error("Erro ao excluir campanha.");
            Serilog.Log.Error(ex, "Erro ao excluir campanha/anexos (SCR7D)");
        }
    }

    [RelayCommand]
    private void NewCampaign()
    {
        // A null selection is what makes the next SaveCampaignAsync create a new campaign instead
        // of updating one.
        SelectedCampaign = null;
        CampaignName = string.Empty;
        Description = string.Empty;
        MessageText = string.Empty;
        Attachments = new ObservableCollection<CampaignAttachment>();
        UpdateAttachmentState();
        LastModifiedDisplay = string.Empty;
        IsSaving = false;
        SaveSuccessful = false;
        StatusMessage = string.Empty;
        StatusSeverity = "Info";
    }

    [RelayCommand]
    private async Task SaveCampaignAsync()
    {
        // Validation runs in order: license, non-blank name, trimmed name length against
        // Campaign.NameMaxLength, non-blank message, then the character limit. The first failure
        // shows a warning and stops before anything is modified.
        if (!await EnsureLicenseAsync())
        {
            _toastService.Warning("Sua assinatura está suspensa. Renove antes de continuar.");
            return;
        }

        if (string.IsNullOrWhiteSpace(CampaignName))
        {
            _toastService.Warning("Informe o nome da campanha.");
            return;
        }

        if (CampaignName.Trim().Length > Campaign.NameMaxLength)
        {
            _toastService.Warning("O nome da campanha deve ter no máximo 45 caracteres.");
            return;
        }

        if (string.IsNullOrWhiteSpace(MessageText))
        {
            _toastService.Warning("Escreva a mensagem da campanha.");
            return;
        }

        if (IsMessageTooLong)
        {
            _toastService.Warning("A mensagem excede o limite de caracteres.");
            return;
        }

        using var timer = _actionLog.BeginAction("SaveCampaign", nameof(MessageComposerViewModel));

        try
        {
            IsSaving = true;
            SaveSuccessful = false;
            StatusMessage = "Salvando campanha...";
            StatusSeverity = "Info";

            // The throw happens inside the try, so a missing subscription ends up in the catch
            // below as a logged error with the error status.
            var assId = _accountService?.CurrentAssinaturaId
                ?? throw new InvalidOperationException("Assinatura não disponível para salvar campanhas.");

            var isNew = SelectedCampaign is null;
            Campaign campaign;

            if (isNew)
            {
                campaign = new Campaign();
                // A new campaign is appended before saving because the repository persists the
                // whole list.
                _allCampaigns.Add(campaign);
            }
            else
            {
                campaign = SelectedCampaign!;
            }

            // The name and description are stored trimmed, but the message text is stored exactly
            // as typed. For an existing campaign these assignments change the shared object
            // directly, so they stay in memory even if the save below fails.
            campaign.Name = CampaignName.Trim();
            campaign.Description = Description?.Trim() ?? string.Empty;
            campaign.MessageText = MessageText ?? string.Empty;
            campaign.Attachments = Attachments.ToList();
            campaign.LastModifiedAt = DateTime.UtcNow;

            try
            {
                await _campaignRepository.SaveAsync(_allCampaigns, assId);
            }
            catch
            {
                // Only a newly created entry is rolled back on failure. The exception is rethrown
                // so the outer catch reports it.
                if (isNew) _allCampaigns.Remove(campaign);
                throw;
            }

            // Update UI
            Campaigns = new ObservableCollection<Campaign>(_allCampaigns);
            HasCampaigns = true;
            // For a new campaign this selection change runs OnSelectedCampaignChanged, which
            // reloads the editor from the saved object. If the same campaign was already selected,
            // no change event fires.
            SelectedCampaign = campaign;

            // Force refresh of ComboBox selected item
            if (SelectedCampaign != campaign || CampaignName != campaign.Name)
            {
                CampaignName = campaign.Name;
                Description = campaign.Description ?? string.Empty;
                MessageText = campaign.MessageText ?? string.Empty;
                Attachments = new ObservableCollection<CampaignAttachment>(campaign.Attachments);
                UpdateAttachmentState();
                LastModifiedDisplay = campaign.LastModifiedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
            }

            IsSaving = false;
            SaveSuccessful = true;
            StatusMessage = "Campanha salva com sucesso.";
            StatusSeverity = "Success";
            _toastService.Success(isNew ? "Campanha criada com sucesso." : "Campanha atualizada com sucesso.");
            timer.Complete();

            // After two seconds the success status is cleared only if it is still the same
            // message, so a newer status set in the meantime is not wiped.
            await Task.Delay(2000);
            if (StatusMessage == "Campanha salva com sucesso.")
            {
                StatusMessage = string.Empty;
                SaveSuccessful = false;
            }
        }
        catch (Exception ex)
        {
            timer.Fail(ex);
            IsSaving = false;
            StatusMessage = "Erro ao salvar campanha.";
            StatusSeverity = "Error";
            _toastService.Error("Erro ao salvar campanha.");
            Serilog.Log.Error(ex, "Erro ao salvar campanha");
        }
    }

    /// <summary>
    /// Runs on every selection change. It first refreshes the delete command availability, then
    /// loads the editor fields from the campaign, or clears them when the selection is null.
    /// Attachments are copied into a new collection, so adding or removing items in the editor does
    /// not change the campaign's own list until a save assigns it.
    /// </summary>
    partial void OnSelectedCampaignChanged(Campaign? value)
    {
        OnPropertyChanged(nameof(CanDeleteCampaign));
        DeleteCampaignCommand.NotifyCanExecuteChanged();

        if (value is null)
        {
            CampaignName = string.Empty;
            Description = string.Empty;
            MessageText = string.Empty;
            Attachments = new ObservableCollection<CampaignAttachment>();
            UpdateAttachmentState();
            LastModifiedDisplay = string.Empty;
            return;
        }

        CampaignName = value.Name;
        Description = value.Description;
        MessageText = value.MessageText;
        Attachments = new ObservableCollection<CampaignAttachment>(value.Attachments);
        UpdateAttachmentState();
        LastModifiedDisplay = value.LastModifiedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
    }

    partial void OnMessageTextChanged(string value)
    {
        // Example: with MaxCharacters at 4096, a 4097-character text sets IsMessageTooLong, and
        // SaveCampaignAsync then refuses to save.
        CharacterCount = value?.Length ?? 0;
        IsMessageTooLong = CharacterCount > MaxCharacters;
        UpdatePreview();
    }

    /// <summary>
    /// Fire-and-forget refresh of PreviewText. It fills the message with the first recipient
    /// contact, or with an empty Contact when there are no recipients or the lookup throws. The
    /// lookup failure is only logged.
    /// </summary>
    private async void UpdatePreview()
    {
        if (string.IsNullOrWhiteSpace(MessageText))
        {
            PreviewText = string.Empty;
            return;
        }
        Contact? first = null;
        try
        {
            first = _navigationService.Recipients is not null
                ? await _navigationService.Recipients.GetFirstContactOrDefaultAsync()
                : null;
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Erro ao obter contato para pré-visualização");
        }
        var sample = first ?? new Contact();
        PreviewText = CampaignMessageSubstituter.Substitute(MessageText, sample);
    }

    [RelayCommand]
    private void ToggleBold() => WrapSelectionWithMarkers("*");

    [RelayCommand]
    private void ToggleItalic() => WrapSelectionWithMarkers("_");

    /// <summary>
    /// Surrounds the current selection with the marker, or inserts an empty pair at the caret when
    /// nothing valid is selected. Example with "*": "hello world" with start 6 and length 5 becomes
    /// "hello *world*" and the caret goes to 13, just after the closing marker.
    /// </summary>
    private void WrapSelectionWithMarkers(string marker)
    {
        var text = MessageText ?? string.Empty;

        // The bounds check guards Substring and Remove against a selection that no longer fits the
        // text.
        if (SelectionLength > 0 && SelectionStart >= 0 && (SelectionStart + SelectionLength) <= text.Length)
        {
            var selected = text.Substring(SelectionStart, SelectionLength);
            var wrapped = marker + selected + marker;

            var newText = text
                .Remove(SelectionStart, SelectionLength)
                .Insert(SelectionStart, wrapped);

            var newCaret = SelectionStart + wrapped.Length;
            // The caret index is computed against the new text and handed to the view before
            // MessageText is replaced.
            SetPendingCaret?.Invoke(newCaret);

            MessageText = newText;
            SelectionLength = 0;
        }
        else
        {
            // Example: "hello" with the caret at 5 becomes "hello**" with the caret at 6, between
            // the two markers, ready for typing.
            var toInsert = marker + marker;
            int newCaret;

            if (CursorPosition >= 0 && CursorPosition <= text.Length)
            {
                text = text.Insert(CursorPosition, toInsert);
                newCaret = CursorPosition + marker.Length;
            }
            else
            {
                // An out-of-range caret falls back to appending the pair at the end and placing
                // the caret between the markers.
                text += toInsert;
                newCaret = text.Length - marker.Length;
            }

            SetPendingCaret?.Invoke(newCaret);
            MessageText = text;
            SelectionLength = 0;
        }
    }

    [RelayCommand]
    private void InsertVariableFromPicker(string variable)
    {
        if (string.IsNullOrWhiteSpace(variable)) return;
        // Wraps the picked name in double braces, for example "x" becomes "{{x}}", and inserts it
        // like typed text.
        var formatted = "{{" + variable + "}}";
        InsertTextAtCursor(formatted);
    }

    /// <summary>
    /// Replaces a valid selection, otherwise inserts at a valid caret, otherwise appends. The caret
    /// always ends just after the inserted text, and the selection is reset.
    /// </summary>
    private void InsertTextAtCursor(string text)
    {
        var content = MessageText ?? string.Empty;
        int newCaret;

        if (SelectionLength > 0 && SelectionStart >= 0 && (SelectionStart + SelectionLength) <= content.Length)
        {
            content = content.Remove(SelectionStart, SelectionLength).Insert(SelectionStart, text);
            newCaret = SelectionStart + text.Length;
        }
        else if (CursorPosition >= 0 && CursorPosition <= content.Length)
        {
            content = content.Insert(CursorPosition, text);
            newCaret = CursorPosition + text.Length;
        }
        else
        {
            content += text;
            newCaret = content.Length;
        }

        SetPendingCaret?.Invoke(newCaret);
        MessageText = content;
        SelectionLength = 0;
    }

    [RelayCommand]
    private void OpenEmojiPicker()
    {
        try
        {
            // The view model and window are created on each call, so the picker keeps no state
            // between openings.
            var vm = new EmojiPickerViewModel(_emojiCatalogService, _toastService);
            var view = new EmojiPickerView { DataContext = vm };

            var window = new Window
            {
                Title = "Inserir emoji",
                Width = 480,
                SizeToContent = SizeToContent.Height,
                MinHeight = 400,
                MaxHeight = System.Windows.SystemParameters.WorkArea.Height * 0.8,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.CanResizeWithGrip,
                WindowStyle = WindowStyle.ToolWindow,
                Owner = System.Windows.Application.Current.MainWindow,
                Content = view
            };

            // Starts at MinValue so SizeChanged does not re-center anything until the emoji data
            // has finished loading.
            DateTime autoCenterUntilUtc = DateTime.MinValue;

            // Centers the window over a visible owner, otherwise over the screen work area. Width
            // falls back to ActualWidth when unset, and Height is normally NaN because of
            // SizeToContent, so ActualHeight is used. Example: owner Left 100 and width 1280 with
            // a 480-wide window gives Left = 100 + (1280 - 480) / 2 = 500.
            void CenterOnOwner()
            {
                if (!window.IsLoaded && !window.IsVisible)
                    return;

                window.UpdateLayout(); // ensure ActualWidth/ActualHeight are final
                var width = double.IsNaN(window.Width) ? window.ActualWidth : window.Width;
                var height = double.IsNaN(window.Height) ? window.ActualHeight : window.Height;

                // Skips centering until layout has produced a real size, so the window is not
                // placed using zero dimensions.
                if (width <= 0 || height <= 0)
                    return;

                var owner = window.Owner ?? System.Windows.Application.Current?.MainWindow;

                if (owner != null && owner.IsVisible)
                {
                    window.Left = owner.Left + (owner.ActualWidth - width) / 2;
                    window.Top = owner.Top + (owner.ActualHeight - height) / 2;
                }
                else
                {
                    var workArea = System.Windows.SystemParameters.WorkArea;
                    window.Left = workArea.Left + (workArea.Width - width) / 2;
                    window.Top = workArea.Top + (workArea.Height - height) / 2;
                }
            }

            void ScheduleCenter()
            {
                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                if (dispatcher is null)
                    return;

                // Queues two centering passes, one at Loaded priority after layout and one at
                // ContextIdle once the dispatcher is idle, so a late size change from content
                // still gets corrected.
                dispatcher.BeginInvoke(new Action(CenterOnOwner), DispatcherPriority.Loaded);
                dispatcher.BeginInvoke(new Action(CenterOnOwner), DispatcherPriority.ContextIdle);
            }

            void AfterContentLoad()
            {
                // Opens an 800 ms window during which every SizeChanged re-centers, covering the
                // growth caused by the emoji list appearing.
                autoCenterUntilUtc = DateTime.UtcNow.AddMilliseconds(800);
                ScheduleCenter();
            }

            vm.EmojiSelected += (_, emoji) =>
            {
                // The dialog is closed before the emoji is inserted, so the text change happens
                // after the modal loop has ended.
                window.Close();
                InsertTextAtCursor(emoji);
            };

            // Once emoji data is loaded, recompute final size and center
            vm.LoadCompleted += (_, _) =>
            {
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(AfterContentLoad), DispatcherPriority.Normal);
            };
            window.SizeChanged += (_, e) =>
            {
                if (DateTime.UtcNow <= autoCenterUntilUtc)
                {
                    ScheduleCenter();
                }
            };
            window.ContentRendered += (_, _) => ScheduleCenter();

            // Loading is started without awaiting. ShowDialog blocks in its modal loop while the
            // load continues, and LoadCompleted later triggers centering.
            vm.LoadCommand.ExecuteAsync(null);
            window.ShowDialog();
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Erro ao abrir seletor de emojis");
        }
    }

    [RelayCommand]
    private void InsertLink()
    {
        // Link attachments only add an entry to Attachments and leave MessageText unchanged. A
        // cancelled or blank prompt adds nothing.
        var url = PromptUrl("Inserir link", "Informe a URL:");
        if (string.IsNullOrWhiteSpace(url)) return;

        var attachment = new CampaignAttachment
        {
            Type = CampaignAttachmentType.Link,
            DisplayName = url,
            Url = url
        };

        Attachments.Add(attachment);
        UpdateAttachmentState();
    }

    [RelayCommand]
    private void AttachInstagram()
    {
        var url = PromptUrl("Inserir link do Instagram", "Informe a URL do Instagram:");
        if (string.IsNullOrWhiteSpace(url)) return;

        // Same flow as InsertLink, but the display name gets an "Instagram: " prefix.
        var attachment = new CampaignAttachment
        {
            Type = CampaignAttachmentType.Instagram,
            DisplayName = "Instagram: " + url,
            Url = url
        };

        Attachments.Add(attachment);
        UpdateAttachmentState();
    }

    [RelayCommand]
    private void AttachFacebook()
    {
        var url = PromptUrl("Inserir link do Facebook", "Informe a URL do Facebook:");
        if (string.IsNullOrWhiteSpace(url)) return;

        // Same flow as InsertLink, but the display name gets a "Facebook: " prefix.
        var attachment = new CampaignAttachment
        {
            Type = CampaignAttachmentType.Facebook,
            DisplayName = "Facebook: " + url,
            Url = url
        };

        Attachments.Add(attachment);
        UpdateAttachmentState();
    }

    /// <summary>Exibe diálogo WhatsApp-style para inserir uma URL.</summary>
    private static string? PromptUrl(string title, string message)
    {
        try
        {
            // FindResource throws when a key is missing, and the catch below turns that into null,
            // the same result as a cancel. The button styles use TryFindResource and are simply
            // left unstyled when absent.
            var bgBrush = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("BackgroundBrush");
            var txtBrush = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("TextPrimaryBrush");
            var ghostBtn = System.Windows.Application.Current.TryFindResource("GhostButton") as System.Windows.Style;
            var primBtn = System.Windows.Application.Current.TryFindResource("PrimaryButton") as System.Windows.Style;

            var textBox = new System.Windows.Controls.TextBox
            {
                Margin = new System.Windows.Thickness(0, 0, 0, 16),
                Padding = new System.Windows.Thickness(10, 8, 10, 8),
                FontSize = 13
            };

            var window = new System.Windows.Window
            {
                Title = title,
                Width = 450,
                SizeToContent = System.Windows.SizeToContent.Height,
                MinHeight = 180,
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
                ResizeMode = System.Windows.ResizeMode.NoResize,
                WindowStyle = System.Windows.WindowStyle.ToolWindow,
                Owner = System.Windows.Application.Current.MainWindow,
                Background = bgBrush
            };

            var stack = new System.Windows.Controls.StackPanel
            {
                Margin = new System.Windows.Thickness(20)
            };

            stack.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = message,
                Foreground = txtBrush,
                FontSize = 13,
                Margin = new System.Windows.Thickness(0, 0, 0, 8)
            });

            stack.Children.Add(textBox);

            var btnPanel = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };

            var cancelBtn = new System.Windows.Controls.Button
            {
                Content = "Cancelar",
                Padding = new System.Windows.Thickness(16, 6, 16, 6),
                Margin = new System.Windows.Thickness(0, 0, 8, 0)
            };
            if (ghostBtn != null)
                cancelBtn.Style = ghostBtn;
            cancelBtn.Click += (_, _) => { window.DialogResult = false; window.Close(); };
            btnPanel.Children.Add(cancelBtn);

            var okButton = new System.Windows.Controls.Button
            {
                Content = "Inserir",
                Padding = new System.Windows.Thickness(16, 6, 16, 6)
            };
            if (primBtn != null)
                okButton.Style = primBtn;
            okButton.Click += (_, _) => { window.DialogResult = true; window.Close(); };
            btnPanel.Children.Add(okButton);

            stack.Children.Add(btnPanel);

            var grid = new System.Windows.Controls.Grid();
            grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
            grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });

            System.Windows.Controls.Grid.SetRow(stack, 0);
            grid.Children.Add(stack);

            // Read-only but focusable text box, so the screen code can be selected and copied.
            var screenCodeText = new System.Windows.Controls.TextBox
            {
                Text = "SCR7C",
                IsReadOnly = true,
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new System.Windows.Thickness(0),
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                FontSize = 10,
                Foreground = txtBrush,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Padding = new System.Windows.Thickness(2, 1, 2, 1),
                MinWidth = 0,
                Cursor = System.Windows.Input.Cursors.IBeam,
                Focusable = true
            };
            System.Windows.Controls.Grid.SetRow(screenCodeText, 1);
            grid.Children.Add(screenCodeText);

            window.Content = grid;

            // Returns the trimmed text only when Inserir was clicked and the box is not blank.
            // Cancel, closing the window or blank input all return null.
            if (window.ShowDialog() == true && !string.IsNullOrWhiteSpace(textBox.Text))
                return textBox.Text.Trim();
        }
        catch { /* fallback implícito */ }

        return null;
    }

    [RelayCommand]
    private async Task AttachImageAsync()
    {
        // Like the other file attach commands, it stops silently on a failed license check or a
        // cancelled file dialog.
        if (!await EnsureLicenseAsync()) return;

        var dlg = new OpenFileDialog
        {
            Title = "Selecionar imagem",
            Filter = "Imagens|*.jpg;*.jpeg;*.png;*.gif;*.bmp;*.webp",
            Multiselect = false
        };

        if (dlg.ShowDialog() != true) return;

        // The limit is 16 * 1024 * 1024 = 16,777,216 bytes. The check in AddFileAttachment is
        // strictly greater-than, so a file of exactly that size is accepted.
        AddFileAttachment(dlg.FileName, CampaignAttachmentType.Image, 16 * 1024 * 1024, "Imagem excede 16 MB.");
    }

    [RelayCommand]
    private async Task AttachDocumentAsync()
    {
        if (!await EnsureLicenseAsync()) return;

        var dlg = new OpenFileDialog
        {
            Title = "Selecionar documento",
            Filter = "Documentos|*.pdf;*.doc;*.docx;*.xls;*.xlsx;*.ppt;*.pptx;*.txt;*.csv",
            Multiselect = false
        };

        if (dlg.ShowDialog() != true) return;

        // Documents and videos share the larger limit of 104,857,600 bytes.
        AddFileAttachment(dlg.FileName, CampaignAttachmentType.File, 100 * 1024 * 1024, "Documento excede 100 MB.");
    }

    [RelayCommand]
    private async Task AttachAudioAsync()
    {
        if (!await EnsureLicenseAsync()) return;

        var dlg = new OpenFileDialog
        {
            Title = "Selecionar áudio",
            Filter = "Áudio|*.mp3;*.wav;*.ogg;*.m4a;*.aac",
            Multiselect = false
        };

        if (dlg.ShowDialog() != true) return;

        AddFileAttachment(dlg.FileName, CampaignAttachmentType.Audio, 16 * 1024 * 1024, "Áudio excede 16 MB.");
    }

    [RelayCommand]
    private async Task AttachVideoAsync()
    {
        if (!await EnsureLicenseAsync()) return;

        var dlg = new OpenFileDialog
        {
            Title = "Selecionar vídeo",
            Filter = "Vídeo|*.mp4;*.avi;*.mov;*.mkv;*.webm",
            Multiselect = false
        };

        if (dlg.ShowDialog() != true) return;

        AddFileAttachment(dlg.FileName, CampaignAttachmentType.Video, 100 * 1024 * 1024, "Vídeo excede 100 MB.");
    }

    /// <summary>
    /// Reads the size from disk when the attachment is added. An oversized file is rejected with an
    /// error state and the attachment summary is cleared; otherwise the file is added by full path
    /// and size, and the summary is recomputed.
    /// </summary>
    private void AddFileAttachment(string filePath, CampaignAttachmentType type, long maxSize, string sizeErrorMessage)
    {
        var fi = new FileInfo(filePath);
        if (fi.Length > maxSize)
        {
            IsAttachmentInvalid = true;
            AttachmentErrorMessage = sizeErrorMessage;
            HasAttachedFile = false;
            AttachedFileName = string.Empty;
            AttachedFileSize = string.Empty;
            return;
        }

        var attachment = new CampaignAttachment
        {
            Type = type,
            DisplayName = fi.Name,
            FilePath = fi.FullName,
            FileSizeBytes = fi.Length
        };

        Attachments.Add(attachment);
        UpdateAttachmentState();
        IsAttachmentInvalid = false;
        AttachmentErrorMessage = string.Empty;
    }

    [RelayCommand]
    private async Task RemoveAttachmentAsync(CampaignAttachment? attachment)
    {
        if (attachment is null) return;
        if (!await EnsureLicenseAsync()) return;

        // Removal matches the attachment instance passed by the view, and the file summary is then
        // recomputed from what remains.
        Attachments.Remove(attachment);
        UpdateAttachmentState();
    }

    /// <summary>
    /// Summarises only the attachments whose IsFile is true, showing the last one's name and
    /// formatted size. Link-type entries never affect this summary.
    /// </summary>
    private void UpdateAttachmentState()
    {
        var fileAttachments = Attachments.Where(a => a.IsFile).ToList();
        HasAttachedFile = fileAttachments.Count > 0;

        if (HasAttachedFile)
        {
            var last = fileAttachments.Last();
            AttachedFileName = last.DisplayName;
            AttachedFileSize = last.FileSizeBytes.HasValue ? FormatFileSize(last.FileSizeBytes.Value) : string.Empty;
        }
        else
        {
            AttachedFileName = string.Empty;
            AttachedFileSize = string.Empty;
        }
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024, stopping at GB. Example: 1536 gives "1.5 KB",
    /// and 2,199,023,255,552 bytes gives "2048 GB".
    /// </summary>
    private static string FormatFileSize(long bytes)
    {
        string[] sizes = { "B", "KB", "MB", "GB" };
        double len = bytes;
        int order = 0;
        while (len >= 1024 && order < sizes.Length - 1)
        {
            order++;
            len /= 1024;
        }
        return $"{len:0.##} {sizes[order]}";
    }

    [RelayCommand]
    private async Task PreviewCampaignAsync()
    {
        if (string.IsNullOrWhiteSpace(MessageText))
        {
            _toastService.Warning("Escreva uma mensagem antes de visualizar.");
            return;
        }

        try
        {
            // Passes both PreviewText, already filled from a sample contact, and the raw
            // MessageText. It also passes a copy of the attachment list, so the test window cannot
            // change the editor's list.
            var viewModel = new CampaignPreviewViewModel(
                _serverApiService, _toastService, _actionLog, _dbCredentialService,
                CampaignName, PreviewText,
                Attachments.ToList(), AvailableServers, MessageText);

            var window = new Window
            {
                Title = "Testar Campanha",
                Width = 560,
                SizeToContent = SizeToContent.Height,
                MaxHeight = System.Windows.SystemParameters.WorkArea.Height * 0.85,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.CanResizeWithGrip,
                WindowStyle = WindowStyle.ToolWindow,
                Owner = System.Windows.Application.Current.MainWindow,
                Content = new CampaignPreviewView
                {
                    DataContext = viewModel
                }
            };

            viewModel.CloseRequested += (_, _) => window.Close();
            window.ShowDialog();
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Erro ao abrir visualização da campanha");
            _toastService.Error("Erro ao abrir visualização da campanha.");
        }
    }

    [RelayCommand]
    private async Task OpenVariablePickerAsync()
    {
        try
        {
            // All five parameter names stay null when there is no subscription, and the picker is
            // still opened with them.
            string? p1 = null, p2 = null, p3 = null, p4 = null, p5 = null;
            var assId = _accountService?.CurrentAssinaturaId;
            if (assId.HasValue)
            {
                (p1, p2, p3, p4, p5) = await _contactListRepository.GetParametersAsync(assId.Value);
            }

            var vm = new VariablePickerViewModel(p1, p2, p3, p4, p5);
            var window = new System.Windows.Window
            {
                Title = "Inserir variável",
                Width = 360,
                SizeToContent = SizeToContent.Height,
                MinHeight = 300,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.ToolWindow,
                Owner = System.Windows.Application.Current.MainWindow,
                Content = new VariablePickerView { DataContext = vm }
            };

            // The picker closes first, then the chosen name is inserted as a braced token at the
            // caret.
            vm.VariableSelected += (_, variable) =>
            {
                window.Close();
                InsertVariableFromPicker(variable);
            };

            window.ShowDialog();
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Erro ao abrir seletor de variáveis");
        }
    }
}
