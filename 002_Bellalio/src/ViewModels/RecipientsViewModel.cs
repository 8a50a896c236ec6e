/*
 * Backs the recipients screen of a WPF app. It loads the current subscription's contact groups,
 * lists and contacts from a repository, filters them for display, and lets the user create, edit,
 * delete, import and export them. Most data commands first check the licence through the account
 * service and capture the subscription id. After each awaited query they compare that id with the
 * current one, and if the subscription changed meanwhile they discard the results and reset the
 * view. Changing the selected group or list, the search text or the filter field starts a
 * fire-and-forget reload that feeds GetFilteredContacts and ApplyFilters, which produce the Show*
 * flags the view binds to. Two semaphores serialize the full load and the lighter reloads, and a
 * set of ticked contact ids survives every reload so the selection count can be pushed to the
 * sending state service.
 */
using System.Threading;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

using System.Threading.Tasks;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Bellalio.Helpers;
using Bellalio.Models;
using Microsoft.Win32;
using Bellalio.Services;
using Bellalio.Views;
using Serilog;

namespace Bellalio.ViewModels;
public partial class RecipientsViewModel(
    IContactListRepository contactListRepository,
    IContactXlsxService xlsxService,
    IDialogService dialogService,
    IToastService toastService,
    ISendingStateService sendingState,
    IActionLogService actionLogService,
    IDbCredentialService dbCredentialService,
    IAccountService? accountService = null) : ObservableObject
{

    /// <summary>
    /// Dependencies are copied from the primary constructor into readonly fields. accountService
    /// defaults to null; without it EnsureLicenseAsync returns false and CurrentAssinaturaId is
    /// null, so every licence-guarded command stops at its first check.
    /// </summary>
    private readonly IContactListRepository _contactListRepository = contactListRepository;
    private readonly IContactXlsxService _xlsxService = xlsxService;
    private readonly IDialogService _dialogService = dialogService;
    private readonly IToastService _toastService = toastService;
    private readonly ISendingStateService _sendingState = sendingState;
    private readonly IActionLogService _actionLog = actionLogService;
    private readonly IAccountService? _accountService = accountService;
    private readonly IDbCredentialService _dbCredentialService = dbCredentialService;

    /// <summary>
    /// Returns the account service's licence result, turning both a missing service and any
    /// exception into false, so "cannot verify" is treated like "suspended". LoadContactsAsync and
    /// RetryLoadAsync call it directly and return quietly; the other commands go through
    /// EnsureSubscriptionAsync, which adds a warning toast.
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

    /// <summary>
    /// The list the user tried to open when its contact load failed, kept with the subscription id
    /// it belonged to so RetryLoadAsync can reopen it. SelectListAsync sets both together and every
    /// discard path clears both together.
    /// </summary>
    private ContactList? _pendingList;
    private int? _pendingListAssinaturaId;
    /// <summary>
    /// Set to Initial by LoadContactsAsync failures and to LateContacts by
    /// LoadContactsForSelectionAsync failures. Every discard path resets it to None, as does a
    /// successful full load without stage errors.
    /// </summary>
    private LoadFailureKind _loadFailureKind;

    /// <summary>
    /// _loadLock serializes LoadContactsAsync; _contactLoadLock serializes the lighter reloads in
    /// ReloadContactsForFiltersAsync and LoadContactsForSelectionAsync. Because they are separate,
    /// a selection change made while LoadContactsAsync holds _loadLock starts a reload that waits
    /// only on _contactLoadLock. Neither semaphore is re-entrant, so a method holding one must not
    /// await a method that takes the same one.
    /// </summary>
    private readonly SemaphoreSlim _loadLock = new(1, 1);
    private readonly SemaphoreSlim _contactLoadLock = new(1, 1);
    /// <summary>
    /// Ids of the contacts the user ticked in the grid, kept across reloads and filter changes.
    /// ApplyFilters copies membership into each shown contact's IsSelected. SelectedCount is the
    /// size of this set, not the number of ticked rows currently visible.
    /// </summary>
    private readonly HashSet<string> _selectedContactIds = new();

    /// <summary>
    /// Each collection property is replaced with a new instance on reload instead of being edited
    /// in place, so bindings see a change of the whole collection.
    /// </summary>
    [ObservableProperty]
    public partial ObservableCollection<ContactGroup> Groups { get; set; } = new();

    [ObservableProperty]
    public partial ObservableCollection<ContactList> Lists { get; set; } = new();

    [ObservableProperty]
    public partial ObservableCollection<ContactList> FilteredLists { get; set; } = new();

    [ObservableProperty]
    public partial ObservableCollection<Contact> FilteredContacts { get; set; } = new();

    [ObservableProperty]
    public partial ContactGroup? SelectedGroup { get; set; }

    [ObservableProperty]
    public partial ContactList? SelectedList { get; set; }

    /// <summary>
    /// Computed, not observable; OnSelectedGroupChanged raises its change notification by hand.
    /// With group "Sul" selected it reads "Lista - Sul".
    /// </summary>
    public string ListCardTitle => SelectedGroup is { } group
        ? $"Lista - {group.Name}"
        : "Lista";

    /// <summary>
    /// Also computed, and raised by both selection hooks and after the lists reload. A list named
    /// "Promo" in group "Sul" gives "Promo - Sul"; with a blank GroupName it gives only "Promo".
    /// </summary>
    public string SelectedListTitle => SelectedList is null
        ? "Contatos"
        : string.IsNullOrWhiteSpace(SelectedList.GroupName)
            ? SelectedList.Name
            : $"{SelectedList.Name} - {SelectedList.GroupName}";

    /// <summary>
    /// Clears IsSelected on every item through a copied list, so that only the item flagged next by
    /// the change hook stays marked.
    /// </summary>
    private void ClearGroupSelection() => Groups.ToList().ForEach(c => c.IsSelected = false);

    private void ClearListSelection() => Lists.ToList().ForEach(c => c.IsSelected = false);

    /// <summary>
    /// Runs after SelectedGroup changes. It does not clear SelectedList (the SelectGroup command
    /// does that). It narrows FilteredLists to the group, raises the computed titles, sets the
    /// header and starts a reload.
    /// </summary>
    partial void OnSelectedGroupChanged(ContactGroup? value)
    {
        ClearGroupSelection();
        if (value is not null) value.IsSelected = true;
        UpdateFilteredLists();
        OnPropertyChanged(nameof(ListCardTitle));
        OnPropertyChanged(nameof(SelectedListTitle));
        UpdateHeaderTitle("Grupo", value?.Name);
        // The task is discarded. ReloadContactsForFiltersAsync catches repository failures itself,
        // and overlapping calls queue on _contactLoadLock.
        _ = ReloadContactsForFiltersAsync();
    }

    /// <summary>
    /// Runs after SelectedList changes: flags the chosen list, sets the header, reloads the grid
    /// and re-queries AddContactCommand, whose CanExecute depends on a list being open.
    /// </summary>
    partial void OnSelectedListChanged(ContactList? value)
    {
        ClearListSelection();
        if (value is not null) value.IsSelected = true;
        UpdateHeaderTitle("Lista", value?.Name);
        OnPropertyChanged(nameof(SelectedListTitle));
        _ = ReloadContactsForFiltersAsync();
        AddContactCommand.NotifyCanExecuteChanged();
    }

    [ObservableProperty]
    public partial string SearchText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string FilterField { get; set; } = "Todos";

    /// <summary>
    /// Each change of the search text or the filter field re-reads every contact of the
    /// subscription from the repository before filtering. The reloads queue on _contactLoadLock and
    /// apply in the order they obtain it.
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        _ = ReloadContactsForFiltersAsync();
    }

    partial void OnFilterFieldChanged(string value)
    {
        _ = ReloadContactsForFiltersAsync();
    }

    /// <summary>
    /// Recomputed by ApplyFilters on every grid update and also read by HasSelectionOrFilters.
    /// </summary>
    [ObservableProperty]
    public partial bool HasActiveFilters { get; set; }

    /// <summary>
    /// Counts every contact of the subscription, not only the filtered rows.
    /// </summary>
    [ObservableProperty]
    public partial int TotalCount { get; set; }

    [ObservableProperty]
    public partial int SelectedCount { get; set; }

    /// <summary>
    /// True only while LoadContactsAsync runs; the lighter reloads never set it.
    /// </summary>
    [ObservableProperty]
    public partial bool IsLoading { get; set; }

    /// <summary>Contatos já carregados do banco, independente de filtros visuais.</summary>
    [ObservableProperty]
    public partial bool HasContacts { get; set; }

    /// <summary>Estado exibido quando não existem contatos cadastrados no banco.</summary>
    [ObservableProperty]
    public partial bool ShowEmptyState { get; set; }

    /// <summary>Estado exibido quando há contatos, mas os filtros deixam todos de fora.</summary>
    [ObservableProperty]
    public partial bool ShowNoResults { get; set; }

    /// <summary>Estado: há contatos, mas nenhum pertence à seleção atual sem filtros ativos.</summary>
    [ObservableProperty]
    public partial bool ShowNoSelectionResults { get; set; }

    /// <summary>Estado exibido quando há contatos visíveis para renderizar a tabela.</summary>
    [ObservableProperty]
    public partial bool ShowTable { get; set; }

    /// <summary>Estado inicial antes da primeira seleção de lista.</summary>
    [ObservableProperty]
    public partial bool ShowInitialState { get; set; } = true;

    /// <summary>Erros críticos de carregamento (grupos, listas, contatos etc.).</summary>
    [ObservableProperty]
    public partial bool HasLoadError { get; set; }

    /// <summary>
    /// Caption and contact failures set the fixed text "Nenhum contato cadastrado."; group and list
    /// failures set their own text.
    /// </summary>
    [ObservableProperty]
    public partial string LoadErrorMessage { get; set; } = string.Empty;

    /// <summary>
    /// Written only by UpdateHeaderTitle.
    /// </summary>
    [ObservableProperty]
    public partial string HeaderTitle { get; set; } = string.Empty;

    /// <summary>
    /// Column captions for the five free parameters. LoadParameterHeadersAsync and
    /// EditParametersAsync replace a blank stored caption with the default shown here.
    /// </summary>
    [ObservableProperty]
    public partial string Parm1ColumnHeader { get; set; } = "Parm1";

    [ObservableProperty]
    public partial string Parm2ColumnHeader { get; set; } = "Parm2";

    [ObservableProperty]
    public partial string Parm3ColumnHeader { get; set; } = "Parm3";

    [ObservableProperty]
    public partial string Parm4ColumnHeader { get; set; } = "Parm4";

    [ObservableProperty]
    public partial string Parm5ColumnHeader { get; set; } = "Parm5";

    /// <summary>
    /// Read afresh at every use. Methods capture it once in a local before awaiting and compare
    /// that local with this property afterwards; a difference means the subscription switched
    /// during the await, and the results are discarded.
    /// </summary>
    private int? CurrentAssinaturaId => _accountService?.CurrentAssinaturaId;

    /// <summary>
    /// Licence check for user-initiated commands: same result as EnsureLicenseAsync, plus a warning
    /// toast on failure. Several commands call it both before and after a confirmation dialog, so
    /// the check also covers the time the dialog was open.
    /// </summary>
    private async Task<bool> EnsureSubscriptionAsync()
    {
        if (!await EnsureLicenseAsync())
        {
            _toastService.Warning("Sua assinatura está suspensa. Renove antes de continuar.");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Full reload of groups, lists, column captions and contacts, in that order, for the current
    /// subscription. Group and list failures set HasLoadError but loading continues; a caption or
    /// contact failure stops it. Returns true whenever contacts were loaded, even after a group or
    /// list failure, and callers use that result to decide on their success toasts.
    /// </summary>
    [RelayCommand]
    private async Task<bool> LoadContactsAsync()
    {
        // The licence check comes before the timer and the lock, so this early return needs no
        // release, and the visual state is left as it was.
        if (!await EnsureLicenseAsync()) return false;

        // Disposed on every exit. It is marked Complete only after contacts load, and Fail only in
        // the outer catch.
        using var timer = _actionLog.BeginAction("LoadContacts", nameof(RecipientsViewModel));
        await _loadLock.WaitAsync();
        try
        {
            IsLoading = true;
            HasLoadError = false;
            LoadErrorMessage = string.Empty;

            // Captured once; every later stage compares it with CurrentAssinaturaId after its
            // await.
            var assinaturaId = CurrentAssinaturaId;
            // No subscription: drop the pending retry, the failure kind and the ticked ids, and
            // empty everything. ResetVisualState clears the selections, which starts change-hook
            // reloads; those wait on _contactLoadLock, not on the _loadLock held here.
            if (!assinaturaId.HasValue)
            {
                _pendingList = null;
                _pendingListAssinaturaId = null;
                _loadFailureKind = LoadFailureKind.None;
                _selectedContactIds.Clear();
                ResetVisualState();
                UpdateFilteredLists();
                return false;
            }

            // ---------- Grupos ----------
            try
            {
                var dbGroups = await _contactListRepository.GetGroupsAsync(assinaturaId.Value);
                // The groups are applied only if the subscription is unchanged. Otherwise they are
                // ignored, and the check after the list stage resets everything.
                if (CurrentAssinaturaId == assinaturaId)
                {
                    Groups = new ObservableCollection<ContactGroup>(dbGroups);
                    // A selected group that no longer exists is cleared, which runs
                    // OnSelectedGroupChanged and its reload.
                    if (SelectedGroup is not null && !Groups.Any(g => g.Id == SelectedGroup.Id))
                        SelectedGroup = null;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Erro ao carregar grupos para assinatura {AssinaturaId}", assinaturaId.Value);
                HasLoadError = true;
                LoadErrorMessage = "Erro ao carregar grupos do banco de dados.";
            }

            // ---------- Listas ----------
            try
            {
                var dbLists = await _contactListRepository.GetListsAsync(assinaturaId.Value);
                if (CurrentAssinaturaId == assinaturaId)
                {
                    Lists = new ObservableCollection<ContactList>(dbLists);
                    // The same rule applies to the selected list. UpdateFilteredLists then
                    // rebuilds the visible lists from the new Lists and the possibly cleared
                    // group.
                    if (SelectedList is not null && !Lists.Any(l => l.Id == SelectedList.Id))
                        SelectedList = null;
                    UpdateFilteredLists();
                    OnPropertyChanged(nameof(SelectedListTitle));
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Erro ao carregar listas para assinatura {AssinaturaId}", assinaturaId.Value);
                HasLoadError = true;
                LoadErrorMessage = "Erro ao carregar listas do banco de dados.";
            }

            // The subscription changed during the group or list queries: everything is discarded,
            // including any error the stages just set, because it belonged to the old
            // subscription.
            if (CurrentAssinaturaId != assinaturaId)
            {
                _pendingList = null;
                _pendingListAssinaturaId = null;
                _loadFailureKind = LoadFailureKind.None;
                _selectedContactIds.Clear();
                ResetVisualState();
                HasLoadError = false;
                LoadErrorMessage = string.Empty;
                return false;
            }

            // Captions are loaded before contacts so the grid columns carry the current names; a
            // failure here counts as a full load failure.
            var headersLoaded = await LoadParameterHeadersAsync();
            if (CurrentAssinaturaId != assinaturaId)
            {
                _pendingList = null;
                _pendingListAssinaturaId = null;
                _loadFailureKind = LoadFailureKind.None;
                _selectedContactIds.Clear();
                ResetVisualState();
                HasLoadError = false;
                LoadErrorMessage = string.Empty;
                return false;
            }

            // The caption load failed, so contacts are not read at all. Unlike the reset branches,
            // the groups and lists already loaded stay visible. The error is marked Initial so
            // that RetryLoadAsync runs a full reload.
            if (!headersLoaded)
            {
                _pendingList = null;
                _pendingListAssinaturaId = null;
                _selectedContactIds.Clear();
                FilteredContacts = new ObservableCollection<Contact>();
                HasContacts = false;
                ShowTable = false;
                ShowInitialState = true;
                TotalCount = 0;
                SelectedCount = 0;

                HasLoadError = true;
                LoadErrorMessage = "Nenhum contato cadastrado.";
                _loadFailureKind = LoadFailureKind.Initial;
                return false;
            }

            // ---------- Contatos ----------
            try
            {
                var contacts = await _contactListRepository.GetContactsAsync(assinaturaId.Value);
                // Third subscription check, made after the contact query.
                if (CurrentAssinaturaId != assinaturaId)
                {
                    _pendingList = null;
                    _pendingListAssinaturaId = null;
                    _loadFailureKind = LoadFailureKind.None;
                    _selectedContactIds.Clear();
                    ResetVisualState();
                    HasLoadError = false;
                    LoadErrorMessage = string.Empty;
                    return false;
                }
                // RecalculateCounts must run before ApplyFilters, because ApplyFilters reads
                // HasContacts, which RecalculateCounts sets.
                RecalculateCounts(contacts);
                ApplyFilters(contacts);
                // If a group or list stage failed, the previous failure kind is kept alongside the
                // error instead of being reset.
                if (!HasLoadError) _loadFailureKind = LoadFailureKind.None;
                timer.Complete();
                return true;
            }
            catch (Exception ex)
            {
                // The contact query failed: the grid and counts are cleared, but the groups and
                // lists already loaded stay.
                Log.Error(ex, "Erro ao carregar contatos");
                FilteredContacts = new ObservableCollection<Contact>();
                HasContacts = false;
                ShowTable = false;
                ShowInitialState = true;
                TotalCount = 0;
                SelectedCount = 0;

                // Mantém mensagem de erro de listas/grupos se já existir; só sobrescreve se ainda não houver.
                HasLoadError = true;
                if (string.IsNullOrEmpty(LoadErrorMessage))
                    LoadErrorMessage = "Nenhum contato cadastrado.";
                _loadFailureKind = LoadFailureKind.Initial;
                return false;
            }
        }
        catch (Exception ex)
        {
            // Handles anything not caught by the three inner try blocks, resetting the whole view
            // and marking the failure as Initial.
            timer.Fail(ex);
            Log.Error(ex, "Erro ao carregar contatos");
            HasLoadError = true;
            LoadErrorMessage = "Nenhum contato cadastrado.";
            _loadFailureKind = LoadFailureKind.Initial;
            ResetVisualState();
            return false;
        }
        finally
        {
            // Runs on every path after the lock was taken, so IsLoading never stays true and the
            // semaphore is always released.
            IsLoading = false;
            _loadLock.Release();
        }
    }

    /// <summary>Limpa dados ao detectar troca de assinatura.</summary>
    private void ResetVisualState()
    {
        // Replaces the collections before clearing the selections, so when the selection hooks run
        // UpdateFilteredLists they see the empty Lists. Setting a selection that is already null
        // does not run the hooks, because the toolkit's generated setter skips equal values. It
        // leaves _selectedContactIds, the load error and the pending list alone; callers that need
        // those cleared do it themselves.
        FilteredContacts = new ObservableCollection<Contact>();
        Groups = new ObservableCollection<ContactGroup>();
        Lists = new ObservableCollection<ContactList>();
        UpdateFilteredLists();
        SelectedGroup = null;
        SelectedList = null;
        TotalCount = 0;
        SelectedCount = 0;
        HasContacts = false;
        ShowTable = false;
        ShowInitialState = true;
    }

    /// <summary>Consulta o banco com a assinatura atual e aplica os filtros visuais. Descarta o resultado se a assinatura mudou durante a consulta.</summary>
    private async Task ReloadContactsForFiltersAsync()
    {
        // Without a subscription the grid is emptied through ApplyFilters, and the counts are left
        // untouched.
        var assinaturaId = CurrentAssinaturaId;
        if (!assinaturaId.HasValue)
        {
            ApplyFilters(Array.Empty<Contact>());
            return;
        }

        // Waits for any earlier reload to finish, so results apply in lock order rather than in
        // the order their queries return.
        await _contactLoadLock.WaitAsync();
        try
        {
            var contacts = await _contactListRepository.GetContactsAsync(assinaturaId.Value);
            // Results for a previous subscription are dropped without touching the view.
            if (CurrentAssinaturaId != assinaturaId) return;
            RecalculateCounts(contacts);
            ApplyFilters(contacts);
        }
        catch (Exception ex)
        {
            // Logged as a warning and swallowed, because callers discard this task; the grid keeps
            // its previous contents.
            Log.Warning(ex, "Falha ao recarregar contatos para filtros");
        }
        finally
        {
            _contactLoadLock.Release();
        }
    }

    /// <summary>
    /// Command behind the error retry action. It reopens the pending list only when the last
    /// failure came from opening a list (LateContacts) and that list still belongs to the current
    /// subscription and still exists. In every other case it clears the pending data and runs a
    /// full LoadContactsAsync.
    /// </summary>
    [RelayCommand]
    private async Task RetryLoadAsync()
    {
        if (!await EnsureLicenseAsync()) return;
        if (HasLoadError && _loadFailureKind == LoadFailureKind.LateContacts && _pendingList is not null)
        {
            var assinaturaId = CurrentAssinaturaId;
            if (!assinaturaId.HasValue)
            {
                // No subscription: there is nothing to retry, so only the error and selection
                // state is cleared.
                ClearLoadStateForDiscard();
                return;
            }
            
            // A pending list from another subscription is discarded, and the current subscription
            // is loaded from scratch.
            if (_pendingListAssinaturaId != assinaturaId.Value)
            {
                ClearLoadStateForDiscard();
                await LoadContactsAsync();
                return;
            }
            
            // The list is looked up again by ListaNomeId, because it may have been renamed, moved
            // or deleted since the failure.
            var dbLists = await _contactListRepository.GetListsAsync(assinaturaId.Value);
            var pendingList = dbLists.FirstOrDefault(l => l.ListaNomeId == _pendingList.ListaNomeId);
            
            if (pendingList is null)
            {
                ClearLoadStateForDiscard();
                await LoadContactsAsync();
                return;
            }
            
            // The error is cleared before SelectListAsync. If the new attempt fails too,
            // LoadContactsForSelectionAsync sets the error again and SelectListAsync stores the
            // pending list again.
            _loadFailureKind = LoadFailureKind.None;
            HasLoadError = false;
            LoadErrorMessage = string.Empty;
            await SelectListAsync(pendingList);
            return;
        }

        // Full retry: the pending list is dropped so that a later failure of this load cannot
        // reopen a stale list.
        _pendingList = null;
        _pendingListAssinaturaId = null;
        _loadFailureKind = LoadFailureKind.None;
        await LoadContactsAsync();
    }

    /// <summary>Carrega os cabeçalhos dos 5 parâmetros da coluna correspondente à assinatura atual.</summary>
    private async Task<bool> LoadParameterHeadersAsync()
    {
        // Returns false when there is no subscription or the repository throws, and the captions
        // then keep their previous values. Each of the five values falls back to its default when
        // blank: a stored third caption of "   " shows as "Parm3".
        var assinaturaId = CurrentAssinaturaId;
        if (!assinaturaId.HasValue) return false;
        try
        {
            var (h1, h2, h3, h4, h5) = await _contactListRepository.GetParametersAsync(assinaturaId.Value);
            Parm1ColumnHeader = string.IsNullOrWhiteSpace(h1) ? "Parm1" : h1;
            Parm2ColumnHeader = string.IsNullOrWhiteSpace(h2) ? "Parm2" : h2;
            Parm3ColumnHeader = string.IsNullOrWhiteSpace(h3) ? "Parm3" : h3;
            Parm4ColumnHeader = string.IsNullOrWhiteSpace(h4) ? "Parm4" : h4;
            Parm5ColumnHeader = string.IsNullOrWhiteSpace(h5) ? "Parm5" : h5;
            return true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Falha ao carregar parâmetros de colunas");
            return false;
        }
    }

    /// <summary>
    /// Creates a group through a modal editor whose SaveDelegate validates the name and inserts the
    /// group. OpenGroupEditor returns the editor's name only when the window closed with a true
    /// result; the groups are then re-read and a success toast is shown.
    /// </summary>
    [RelayCommand]
    private async Task AddGroupAsync()
    {
        if (!await EnsureSubscriptionAsync()) return;

        // The delegate returns a success flag and a message. Here every failure is reported
        // through the message, while the list and contact editors set field errors and return a
        // null message.
        var vm = new GroupEditViewModel { IsNew = true };
        vm.SaveDelegate = async () =>
        {
            if (!await EnsureSubscriptionAsync())
                return (false, "Sua assinatura está suspensa. Renove antes de continuar.");

            // The normalized name is written back to the editor, so the user sees the value that
            // was validated and saved.
            var name = ContactFieldValidator.NormalizeName(vm.Name);
            vm.Name = name;

            // Both the character rule and the length limit from ContactFieldValidator must hold,
            // and the message states the limit.
            if (!ContactFieldValidator.IsValidGroupName(name) || name.Length > ContactFieldValidator.GroupNameMaxLength)
                return (false, $"Nome do grupo inválido (apenas letras, números, espaços e hífen, máximo {ContactFieldValidator.GroupNameMaxLength} caracteres).");

            // The subscription is read again at save time, because the dialog may stay open for a
            // long time.
            var assinaturaId = CurrentAssinaturaId;
            if (!assinaturaId.HasValue) return (false, "Assinatura não disponível.");

            try
            {
                // Duplicate names are rejected before inserting, and an InsertGroupAsync result of
                // zero or less counts as a failure.
                if (await _contactListRepository.GroupExistsAsync(assinaturaId.Value, name))
                    return (false, "Já existe um grupo com este nome.");

                if (await _contactListRepository.InsertGroupAsync(assinaturaId.Value, name) <= 0)
                    return (false, "Falha ao criar grupo.");
                return (true, null);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Erro ao criar grupo");
                return (false, "Falha ao criar grupo.");
            }
        };

        // Blocks until the modal window closes.
        var result = OpenGroupEditor(vm, "Novo Grupo");
        if (result is null) return;

        // Groups are re-read so the new group appears; the current selection is left unchanged.
        var assinaturaId = CurrentAssinaturaId;
        if (assinaturaId.HasValue)
        {
            var dbGroups = await _contactListRepository.GetGroupsAsync(assinaturaId.Value);
            Groups = new ObservableCollection<ContactGroup>(dbGroups);
        }
        _toastService.Success($"Grupo \"{result}\" criado.");
    }

    /// <summary>
    /// Renames a group. The group passed from the view is used only for its Id. The current name is
    /// read from the database, and if the group has vanished, Groups is refreshed and an error
    /// toast ends the command.
    /// </summary>
    [RelayCommand]
    private async Task EditGroupAsync(ContactGroup? group)
    {
        if (group is null) return;

        if (!await EnsureSubscriptionAsync()) return;

        var assinaturaId = CurrentAssinaturaId;
        if (!assinaturaId.HasValue) return;

        var dbGroups = await _contactListRepository.GetGroupsAsync(assinaturaId.Value);
        var currentGroup = dbGroups.FirstOrDefault(g => g.Id == group.Id);
        if (currentGroup is null)
        {
            _toastService.Error("O grupo não foi encontrado no banco de dados.");
            Groups = new ObservableCollection<ContactGroup>(dbGroups);
            return;
        }

        var vm = new GroupEditViewModel
        {
            Name = ContactFieldValidator.NormalizeName(currentGroup.Name),
            IsNew = false
        };
        vm.SaveDelegate = async () =>
        {
            if (!await EnsureSubscriptionAsync())
                return (false, "Sua assinatura está suspensa. Renove antes de continuar.");

            var name = ContactFieldValidator.NormalizeName(vm.Name);
            vm.Name = name;

            if (!ContactFieldValidator.IsValidGroupName(name) || name.Length > ContactFieldValidator.GroupNameMaxLength)
                return (false, $"Nome do grupo inválido (apenas letras, números, espaços e hífen, máximo {ContactFieldValidator.GroupNameMaxLength} caracteres).");

            var assinaturaId = CurrentAssinaturaId;
            if (!assinaturaId.HasValue) return (false, "Assinatura não disponível.");

            try
            {
                // Re-read at save time, so a group deleted while the dialog was open is reported
                // instead of updated.
                var refreshedGroups = await _contactListRepository.GetGroupsAsync(assinaturaId.Value);
                var groupToEdit = refreshedGroups.FirstOrDefault(g => g.Id == currentGroup.Id);
                if (groupToEdit is null)
                    return (false, "O grupo não foi encontrado no banco de dados.");

                // The duplicate check passes the group's own id, so keeping the same name is not
                // flagged. The Id is a string in the model and is parsed to int for the
                // repository; a non-numeric id throws FormatException, which the catch below
                // handles.
                if (await _contactListRepository.GroupExistsAsync(assinaturaId.Value, name, int.Parse(groupToEdit.Id)))
                    return (false, "Já existe um grupo com este nome.");

                // An UpdateGroupAsync result of false is reported as a failed update.
                if (!await _contactListRepository.UpdateGroupAsync(int.Parse(groupToEdit.Id), assinaturaId.Value, name))
                    return (false, "Falha ao atualizar grupo.");
                return (true, null);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Erro ao editar grupo");
                return (false, "Falha ao atualizar grupo.");
            }
        };

        var result = OpenGroupEditor(vm, "Editar Grupo");
        if (result is null) return;
        if (assinaturaId.HasValue)
        {
            // Re-read so the renamed group appears in the panel.
            var updatedGroups = await _contactListRepository.GetGroupsAsync(assinaturaId.Value);
            Groups = new ObservableCollection<ContactGroup>(updatedGroups);
        }
        _toastService.Success($"Grupo \"{result}\" atualizado.");
    }

    /// <summary>
    /// Deletes a group only if it still exists, has no lists, and the user confirms. When the group
    /// has contacts, the confirmation states their count and warns that they will be deleted too.
    /// </summary>
    [RelayCommand]
    private async Task DeleteGroupAsync(ContactGroup? group)
    {
        if (group is null) return;

        if (!await EnsureSubscriptionAsync()) return;

        var assinaturaId = CurrentAssinaturaId;
        if (!assinaturaId.HasValue) return;

        var dbGroups = await _contactListRepository.GetGroupsAsync(assinaturaId.Value);
        var currentGroup = dbGroups.FirstOrDefault(g => g.Id == group.Id);
        if (currentGroup is null)
        {
            _toastService.Error("O grupo não foi encontrado no banco de dados.");
            Groups = new ObservableCollection<ContactGroup>(dbGroups);
            return;
        }

        int listCount;
        int contactCount;
        try
        {
            // Both counts are read before any dialog; if reading them fails, an error toast is
            // shown and nothing is deleted.
            listCount = await _contactListRepository.CountListsInGroupAsync(int.Parse(currentGroup.Id), assinaturaId.Value);
            contactCount = await _contactListRepository.CountContactsInGroupAsync(int.Parse(currentGroup.Id), assinaturaId.Value);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Erro ao consultar referências do grupo");
            _toastService.Error("Falha ao consultar referências do grupo.");
            return;
        }

        // A group with lists cannot be deleted. With 2 linked lists the user gets a warning to
        // delete or move them, and the command stops before the confirmation.
        if (listCount > 0)
        {
            _toastService.Warning($"O grupo \"{currentGroup.Name}\" possui {listCount} lista(s) vinculada(s). Exclua ou mova as listas antes de excluir o grupo.");
            return;
        }

        if (!_dialogService.Confirm("Excluir grupo",
                contactCount > 0
                    ? $"Deseja excluir o grupo \"{currentGroup.Name}\"?\n\nEste grupo possui {contactCount} contato(s) associado(s) que também serão excluídos."
                    : $"Deseja excluir o grupo \"{currentGroup.Name}\"?"))
            return;

        // Checked again because the confirmation dialog may have stayed open for a while.
        if (!await EnsureSubscriptionAsync()) return;

        try
        {
            // Re-read after the dialog, so a group removed in the meantime is reported instead of
            // being deleted.
            var refreshedGroups = await _contactListRepository.GetGroupsAsync(assinaturaId.Value);
            var groupToDelete = refreshedGroups.FirstOrDefault(g => g.Id == currentGroup.Id);
            if (groupToDelete is null)
            {
                _toastService.Error("O grupo não foi encontrado no banco de dados.");
                Groups = new ObservableCollection<ContactGroup>(refreshedGroups);
                return;
            }

            await _contactListRepository.DeleteGroupAsync(int.Parse(groupToDelete.Id), assinaturaId.Value);

            // Clearing the selection runs OnSelectedGroupChanged, which rebuilds FilteredLists and
            // reloads the grid.
            if (SelectedGroup?.Id == groupToDelete.Id)
                SelectedGroup = null;

            var finalGroups = await _contactListRepository.GetGroupsAsync(assinaturaId.Value);
            Groups = new ObservableCollection<ContactGroup>(finalGroups);
            _toastService.Success($"Grupo \"{currentGroup.Name}\" excluído.");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Erro ao excluir grupo");
            _toastService.Error("Falha ao excluir grupo.");
        }
    }

    /// <summary>
    /// Clearing SelectedList and then setting SelectedGroup starts two reloads. They run one after
    /// the other on _contactLoadLock, and each applies the filters in effect when it finishes.
    /// Passing null clears both selections.
    /// </summary>
    [RelayCommand]
    private void SelectGroup(ContactGroup? group)
    {
        // Mutually exclusive: selecting a group deselects any selected list.
        SelectedList = null;
        SelectedGroup = group;
    }

    /// <summary>
    /// Creates a list inside a group. Groups are re-read first; when there are none, the user is
    /// told to create one and no dialog opens.
    /// </summary>
    [RelayCommand]
    private async Task AddListAsync()
    {
        if (!await EnsureSubscriptionAsync()) return;

        var assinaturaId = CurrentAssinaturaId;
        if (!assinaturaId.HasValue) return;

        var dbGroups = await _contactListRepository.GetGroupsAsync(assinaturaId.Value);
        Groups = new ObservableCollection<ContactGroup>(dbGroups);
        if (dbGroups.Count == 0)
        {
            _toastService.Warning("Crie um grupo antes de criar uma lista.");
            return;
        }

        // SelectedGroupId starts empty so the user must choose a group; an empty or non-numeric id
        // fails int.TryParse in the save step and shows the group error.
        var vm = new ListEditViewModel
        {
            IsNew = true,
            AvailableGroups = new ObservableCollection<ContactGroup>(dbGroups),
            SelectedGroupId = string.Empty
        };
        vm.SaveDelegate = async () =>
        {
            if (!await EnsureSubscriptionAsync())
                return (false, "Sua assinatura está suspensa. Renove antes de continuar.");

            var name = ContactFieldValidator.NormalizeName(vm.Name);
            vm.Name = name;

            // Validation failures are shown on the editor's fields and the delegate returns a null
            // message; only an exception produces a message.
            if (!ContactFieldValidator.IsValidListName(name) || name.Length > ContactFieldValidator.ListNameMaxLength)
            {
                vm.NameError = $"Nome da lista inválido (apenas letras, números e espaços, máximo {ContactFieldValidator.ListNameMaxLength} caracteres).";
                vm.HasNameError = true;
                return (false, null);
            }

            var assinaturaId = CurrentAssinaturaId;
            if (!assinaturaId.HasValue)
            {
                vm.NameError = "Assinatura não disponível.";
                vm.HasNameError = true;
                return (false, null);
            }

            if (!int.TryParse(vm.SelectedGroupId, out var groupId))
            {
                vm.GroupError = "Selecione um grupo válido.";
                vm.HasGroupError = true;
                return (false, null);
            }

            try
            {
                // List names must be unique within the subscription.
                if (await _contactListRepository.ListExistsAsync(assinaturaId.Value, name))
                {
                    vm.NameError = "Já existe uma lista com este nome.";
                    vm.HasNameError = true;
                    return (false, null);
                }

                await _contactListRepository.CreateListAsync(groupId, assinaturaId.Value, name);
                return (true, null);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Erro ao criar lista");
                return (false, "Falha ao criar lista.");
            }
        };

        var result = OpenListEditor(vm, "Nova Lista");
        if (result is null) return;

        // Uses the subscription id captured before the dialog. Lists and FilteredLists are rebuilt
        // so the new list appears under the current group filter.
        var dbLists = await _contactListRepository.GetListsAsync(assinaturaId.Value);
        Lists = new ObservableCollection<ContactList>(dbLists);
        UpdateFilteredLists();

        _toastService.Success($"Lista \"{result}\" criada.");
    }

    /// <summary>
    /// Renames a list and moves it to another group; both changes are optional. Groups are
    /// refreshed first, and the list is re-read by ListaNomeId so the editor starts from the stored
    /// values.
    /// </summary>
    [RelayCommand]
    private async Task EditListAsync(ContactList? list)
    {
        if (list is null) return;

        if (!await EnsureSubscriptionAsync()) return;

        var assinaturaId = CurrentAssinaturaId;
        if (!assinaturaId.HasValue) return;

        var dbGroups = await _contactListRepository.GetGroupsAsync(assinaturaId.Value);
        Groups = new ObservableCollection<ContactGroup>(dbGroups);
        var dbLists = await _contactListRepository.GetListsAsync(assinaturaId.Value);
        var currentList = dbLists.FirstOrDefault(l => l.ListaNomeId == list.ListaNomeId);
        if (currentList is null)
        {
            _toastService.Error("A lista não foi encontrada no banco de dados.");
            Lists = new ObservableCollection<ContactList>(dbLists);
            UpdateFilteredLists();
            return;
        }

        // A blank GroupId or "0" is treated as no group, so the editor opens with an empty group
        // selection.
        var vm = new ListEditViewModel
        {
            Name = ContactFieldValidator.NormalizeName(currentList.Name),
            SelectedGroupId = string.IsNullOrWhiteSpace(currentList.GroupId) || currentList.GroupId == "0"
                ? string.Empty
                : currentList.GroupId,
            IsNew = false,
            AvailableGroups = new ObservableCollection<ContactGroup>(dbGroups)
        };

        // Set inside the save delegate when the move reports that the target group does not exist
        // yet. It is shown as an info toast after the dialog closes, following the success toast.
        string? groupInfoMessage = null;
        vm.SaveDelegate = async () =>
        {
            if (!await EnsureSubscriptionAsync())
                return (false, "Sua assinatura está suspensa. Renove antes de continuar.");

            var name = ContactFieldValidator.NormalizeName(vm.Name);
            vm.Name = name;

            if (!ContactFieldValidator.IsValidListName(name) || name.Length > ContactFieldValidator.ListNameMaxLength)
            {
                vm.NameError = $"Nome da lista inválido (apenas letras, números e espaços, máximo {ContactFieldValidator.ListNameMaxLength} caracteres).";
                vm.HasNameError = true;
                return (false, null);
            }

            var assinaturaId = CurrentAssinaturaId;
            if (!assinaturaId.HasValue)
            {
                vm.NameError = "Assinatura não disponível.";
                vm.HasNameError = true;
                return (false, null);
            }

            // Re-read by ListaNomeId at save time; every call that follows uses the stored
            // ListaNomeId, not the object from the view.
            var refreshedLists = await _contactListRepository.GetListsAsync(assinaturaId.Value);
            var listToEdit = refreshedLists.FirstOrDefault(l => l.ListaNomeId == currentList.ListaNomeId);
            if (listToEdit is null)
            {
                vm.NameError = "A lista não foi encontrada no banco de dados.";
                vm.HasNameError = true;
                return (false, null);
            }

            // A missing or non-numeric GroupId counts as 0, so choosing any group then moves the
            // list. With a previous group of 3, choosing "5" moves the list and choosing "3" skips
            // the move.
            var previousGroupId = int.TryParse(listToEdit.GroupId, out var parsedGroupId) ? parsedGroupId : 0;
            var listaNomeId = listToEdit.ListaNomeId;

            try
            {
                // The duplicate check and the rename run only when the name changed, and the check
                // excludes this list's own id.
                var nameChanged = name != listToEdit.Name;
                if (nameChanged && await _contactListRepository.ListExistsAsync(assinaturaId.Value, name, listaNomeId))
                {
                    vm.NameError = "Já existe uma lista com este nome nesta assinatura.";
                    vm.HasNameError = true;
                    return (false, null);
                }

                if (nameChanged)
                    await _contactListRepository.RenameListAsync(listaNomeId, assinaturaId.Value, name);

                // An empty group selection leaves the list's group unchanged.
                if (!string.IsNullOrWhiteSpace(vm.SelectedGroupId) &&
                    int.TryParse(vm.SelectedGroupId, out var selectedGroupId) &&
                    selectedGroupId != previousGroupId)
                {
                    // The MoveListAsync result is read as whether the target group already exists.
                    // A false result still counts as a successful save and only adds the
                    // informational message.
                    var groupExists = await _contactListRepository.MoveListAsync(
                        listaNomeId, selectedGroupId, assinaturaId.Value);
                    if (!groupExists)
                        groupInfoMessage = "O grupo será aplicado quando o primeiro contato for criado.";
                }

                return (true, null);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Erro ao editar lista");
                return (false, "Falha ao atualizar lista.");
            }
        };

        var result = OpenListEditor(vm, "Editar Lista");
        if (result is null) return;

        // Only the lists are reloaded after the dialog; the selection and the grid stay as they
        // were.
        dbLists = await _contactListRepository.GetListsAsync(assinaturaId.Value);
        Lists = new ObservableCollection<ContactList>(dbLists);
        UpdateFilteredLists();
        _toastService.Success($"Lista \"{result}\" atualizada.");

        if (!string.IsNullOrEmpty(groupInfoMessage))
            _toastService.Show(groupInfoMessage, ToastType.Info);
    }

    /// <summary>
    /// Deletes a list or only its contacts, as chosen in a dialog with several options. The list is
    /// re-read from the database before the dialog and again after it, and the licence is checked
    /// before each phase.
    /// </summary>
    [RelayCommand]
    private async Task DeleteListAsync(ContactList? list)
    {
        if (list is null) return;

        if (!await EnsureSubscriptionAsync()) return;

        var assinaturaId = CurrentAssinaturaId;
        if (!assinaturaId.HasValue) return;

        var dbLists = await _contactListRepository.GetListsAsync(assinaturaId.Value);
        var currentList = dbLists.FirstOrDefault(l => l.ListaNomeId == list.ListaNomeId);
        if (currentList is null)
        {
            _toastService.Error("A lista não foi encontrada no banco de dados.");
            Lists = new ObservableCollection<ContactList>(dbLists);
            UpdateFilteredLists();
            return;
        }

        var listaNomeId = currentList.ListaNomeId;
        int contactCount;
        try
        {
            // The contact count is read first so the dialog can show it; if reading it fails, the
            // command stops before any dialog.
            contactCount = await _contactListRepository.CountContactsInListAsync(listaNomeId, assinaturaId.Value);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Erro ao consultar referências da lista");
            _toastService.Error("Falha ao consultar referências da lista.");
            return;
        }

        var option = _dialogService.ShowListDeleteOptions(
            "Excluir lista",
            $"Lista \"{currentList.Name}\"\n\n{contactCount} contato(s) vinculado(s).\n\nEscolha o que deseja excluir:",
            "SCR8D");
        // Cancel stops here. DeleteContactsOnly keeps the list, and every other result deletes the
        // list itself.
        if (option == ListDeleteOptionResult.Cancel)
            return;

        if (!await EnsureSubscriptionAsync()) return;

        try
        {
            var refreshedLists = await _contactListRepository.GetListsAsync(assinaturaId.Value);
            var listToDelete = refreshedLists.FirstOrDefault(l => l.ListaNomeId == currentList.ListaNomeId);
            if (listToDelete is null)
            {
                _toastService.Error("A lista não foi encontrada no banco de dados.");
                Lists = new ObservableCollection<ContactList>(refreshedLists);
                UpdateFilteredLists();
                return;
            }

            // Collected from a full contact read before any delete takes place.
            var listContactIds = (await _contactListRepository.GetContactsAsync(assinaturaId.Value))
                .Where(c => c.ListaNomeId == listaNomeId).Select(c => c.Id).ToList();
            if (option == ListDeleteOptionResult.DeleteContactsOnly)
            {
                // If the emptied list is the one open, the whole screen reloads so the grid shows
                // it empty; otherwise nothing is reloaded at this point.
                var deleted = await _contactListRepository.DeleteContactsInListAsync(listaNomeId, assinaturaId.Value);
                if (SelectedList?.ListaNomeId == listToDelete.ListaNomeId)
                    await LoadContactsAsync();
                _toastService.Success($"{deleted} contato(s) excluído(s). Lista \"{currentList.Name}\" mantida.");
            }
            else
            {
                await _contactListRepository.DeleteListAsync(listaNomeId, assinaturaId.Value);
                // Clearing the selection runs OnSelectedListChanged, which reloads the grid and
                // disables adding contacts.
                if (SelectedList?.Id == listToDelete.Id)
                    SelectedList = null;
                _toastService.Success($"Lista \"{currentList.Name}\" excluída.");
            }
            // The deleted contacts leave the ticked set, as in DeleteContactAsync.
            _selectedContactIds.ExceptWith(listContactIds);
            // Pushes the reduced count to the sending state service.
            RecalculateSelectedCount();

            // Re-read after either option, so the list panel matches the database.
            var finalLists = await _contactListRepository.GetListsAsync(assinaturaId.Value);
            Lists = new ObservableCollection<ContactList>(finalLists);
            UpdateFilteredLists();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Erro ao excluir lista");
            _toastService.Error("Falha ao excluir lista.");
        }
    }

    /// <summary>
    /// Opens a list. A null argument clears both selections and the grid. Otherwise the command
    /// checks that the list still exists, loads contacts, selects the list's group and finally the
    /// list. Because loading comes before selecting, a failure leaves no list open and keeps the
    /// list in _pendingList for RetryLoadAsync.
    /// </summary>
    [RelayCommand]
    private async Task SelectListAsync(ContactList? list)
    {
        if (list is null)
        {
            _pendingList = null;
            _pendingListAssinaturaId = null;
            SelectedGroup = null;
            SelectedList = null;
            FilteredContacts = new ObservableCollection<Contact>();
            ShowTable = false;
            // The initial hint is not shown over an active load error.
            if (!HasLoadError) ShowInitialState = true;
            HasContacts = false;
            TotalCount = 0;
            SelectedCount = 0;
            return;
        }

        var assinaturaId = CurrentAssinaturaId;
        // Without a subscription everything is reset, including the error state.
        if (!assinaturaId.HasValue)
        {
            _pendingList = null;
            _pendingListAssinaturaId = null;
            _selectedContactIds.Clear();
            ResetVisualState();
            _loadFailureKind = LoadFailureKind.None;
            HasLoadError = false;
            LoadErrorMessage = string.Empty;
            return;
        }

        var currentLists = await _contactListRepository.GetListsAsync(assinaturaId.Value);
        // Matched by ListaNomeId, because the argument may be a stale object from the view.
        var canonical = currentLists.FirstOrDefault(l => l.ListaNomeId == list.ListaNomeId);
        // A list that no longer exists is logged and ignored, and the current selection stays.
        if (canonical is null)
        {
            Log.Warning("Lista {ListId} não encontrada no banco para assinatura {AssinaturaId}", list.Id, assinaturaId.Value);
            return;
        }

        // Loads contacts without changing SelectedList, so the filters here still use the previous
        // selection. Setting SelectedList at the end starts another reload, which shows the new
        // list.
        var loadResult = await LoadContactsForSelectionAsync();
        if (loadResult == ContactLoadResult.Discarded) return;
        // The failed load already cleared both selections and set LateContacts. Storing the list
        // and its subscription id gives RetryLoadAsync what it needs to reopen it.
        if (loadResult == ContactLoadResult.Failed)
        {
            _pendingList = canonical;
            _pendingListAssinaturaId = assinaturaId;
            return;
        }
        // The subscription changed between the load and this point, so everything is reset.
        if (CurrentAssinaturaId != assinaturaId)
        {
            _pendingList = null;
            _pendingListAssinaturaId = null;
            _selectedContactIds.Clear();
            ResetVisualState();
            _loadFailureKind = LoadFailureKind.None;
            HasLoadError = false;
            LoadErrorMessage = string.Empty;
            return;
        }

        // Re-find by ListaNomeId in case lists were reloaded
        var dbLists = await _contactListRepository.GetListsAsync(assinaturaId.Value);
        var found = dbLists.FirstOrDefault(l => l.ListaNomeId == canonical.ListaNomeId);
        // The list vanished during the load, so the screen is reset and the grid emptied.
        if (found is null)
        {
            Log.Warning("Lista {ListId} não encontrada após carregamento para assinatura {AssinaturaId}", canonical.Id, assinaturaId.Value);
            _pendingList = null;
            _pendingListAssinaturaId = null;
            _selectedContactIds.Clear();
            ResetVisualState();
            _loadFailureKind = LoadFailureKind.None;
            HasLoadError = false;
            LoadErrorMessage = string.Empty;
            UpdateFilteredLists();
            ApplyFilters(Array.Empty<Contact>());
            return;
        }

        // The list's group is selected before the list. OnSelectedGroupChanged narrows
        // FilteredLists to that group and does not clear SelectedList, so the list chosen next is
        // part of the narrowed panel. Opening a list of group 7 while group 3 is selected switches
        // the group to 7 first.
        var groupById = (await _contactListRepository.GetGroupsAsync(assinaturaId.Value))
            .FirstOrDefault(g => g.Id == found.GroupId);
        if (groupById is not null && SelectedGroup?.Id != groupById.Id)
            SelectedGroup = groupById;

        // The list opened successfully, so no retry target remains.
        _pendingList = null;
        _pendingListAssinaturaId = null;
        SelectedList = found;
    }

    /// <summary>
    /// Outcome of LoadContactsForSelectionAsync. Loaded means the contacts were applied; Failed
    /// means the error state was left for a retry; Discarded means the subscription was missing
    /// (view untouched) or changed (view reset).
    /// </summary>
    private enum ContactLoadResult
    {
        Loaded,
        Failed,
        Discarded
    }

    /// <summary>Recarrega contatos para a seleção sem definir SelectedList.</summary>
    private async Task<ContactLoadResult> LoadContactsForSelectionAsync()
    {
        var assinaturaId = CurrentAssinaturaId;
        if (!assinaturaId.HasValue) return ContactLoadResult.Discarded;

        // Shares _contactLoadLock with ReloadContactsForFiltersAsync, so it waits for a filter
        // reload that is already running.
        await _contactLoadLock.WaitAsync();
        try
        {
            var contacts = await _contactListRepository.GetContactsAsync(assinaturaId.Value);
            // The subscription changed during the query: everything is reset and Discarded is
            // returned so SelectListAsync stops.
            if (CurrentAssinaturaId != assinaturaId)
            {
                _selectedContactIds.Clear();
                ResetVisualState();
                _pendingList = null;
                _pendingListAssinaturaId = null;
                _loadFailureKind = LoadFailureKind.None;
                HasLoadError = false;
                LoadErrorMessage = string.Empty;
                return ContactLoadResult.Discarded;
            }
            RecalculateCounts(contacts);
            ApplyFilters(contacts);
            return ContactLoadResult.Loaded;
        }
        catch (Exception ex)
        {
            // On failure, the selections are cleared and the error is marked LateContacts, the
            // only kind RetryLoadAsync recovers by reopening a list. Clearing the selections
            // starts change-hook reloads that wait on the lock held here; they are not awaited, so
            // they simply run after the finally releases it.
            Log.Error(ex, "Erro ao carregar contatos para seleção");
            FilteredContacts = new ObservableCollection<Contact>();
            SelectedGroup = null;
            SelectedList = null;
            HasLoadError = true;
            LoadErrorMessage = "Nenhum contato cadastrado.";
            _loadFailureKind = LoadFailureKind.LateContacts;
            ShowTable = false;
            HasContacts = false;
            TotalCount = 0;
            SelectedCount = 0;
            // With no list selected, ApplyFilters empties the grid, and because HasLoadError is
            // set it also hides the initial hint.
            ApplyFilters(Array.Empty<Contact>());
            return ContactLoadResult.Failed;
        }
        finally
        {
            _contactLoadLock.Release();
        }
    }

    /// <summary>
    /// Clears the error, the pending retry, the selections and the grid, but unlike
    /// ResetVisualState keeps Groups, Lists and the ticked ids. RetryLoadAsync uses it when a
    /// pending list can no longer be reopened.
    /// </summary>
    private void ClearLoadStateForDiscard()
    {
        _pendingList = null;
        _pendingListAssinaturaId = null;
        _loadFailureKind = LoadFailureKind.None;
        HasLoadError = false;
        LoadErrorMessage = string.Empty;
        SelectedGroup = null;
        SelectedList = null;
        FilteredContacts = new ObservableCollection<Contact>();
        HasContacts = false;
        ShowTable = false;
        TotalCount = 0;
        SelectedCount = 0;
    }

    /// <summary>
    /// Initial means the full load failed. LateContacts means contacts failed while opening a list,
    /// which RetryLoadAsync can retry by reopening _pendingList.
    /// </summary>
    private enum LoadFailureKind
    {
        None,
        Initial,
        LateContacts
    }

    /// <summary>
    /// Enables AddContactCommand only while a list is open; OnSelectedListChanged re-queries it.
    /// </summary>
    private bool CanAddContact() => SelectedList != null;

    /// <summary>
    /// Adds one contact through the contact editor. Captions are reloaded first so the editor
    /// labels match the grid. Groups, lists and DDD choices are read when the dialog opens and read
    /// again inside the save step.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAddContact))]
    private async Task AddContactAsync()
    {
        if (!await EnsureSubscriptionAsync()) return;

        var headersOk = await LoadParameterHeadersAsync();
        if (!headersOk)
        {
            _toastService.Error("Não foi possível carregar os parâmetros.");
            return;
        }

        var assinaturaId = CurrentAssinaturaId;
        if (!assinaturaId.HasValue) return;

        var dbGroups = await _contactListRepository.GetGroupsAsync(assinaturaId.Value);
        var dbLists = await _contactListRepository.GetListsAsync(assinaturaId.Value);
        var editorVm = new ContactEditViewModel
        {
            IsNew = true,
            AvailableGroups = new ObservableCollection<ContactGroup>(dbGroups),
            AvailableLists = new ObservableCollection<ContactList>(dbLists),
            AvailableDdds  = new ObservableCollection<string>(await _dbCredentialService.GetDddListAsync())
        };

        editorVm.Parm1Label = Parm1ColumnHeader;
        editorVm.Parm2Label = Parm2ColumnHeader;
        editorVm.Parm3Label = Parm3ColumnHeader;
        editorVm.Parm4Label = Parm4ColumnHeader;
        editorVm.Parm5Label = Parm5ColumnHeader;

        // Group and list start empty, so the user must pick both. SelectedGroupId is set before
        // InitializeFiltering and SelectedListId after it.
        editorVm.SelectedGroupId = string.Empty;
        editorVm.InitializeFiltering();
        editorVm.SelectedListId = string.Empty;
        editorVm.SaveDelegate = async () =>
        {
            if (!await EnsureSubscriptionAsync())
                return (false, "Sua assinatura está suspensa. Renove antes de continuar.");

            // Checks run in this order: name characters, name length, phone length, group chosen,
            // subscription, group and list still stored, list in group, parameter lengths, DDD,
            // then duplicate phone. The first failure sets its field error and ends the save.
            var name = ContactFieldValidator.NormalizeName(editorVm.Name);
            editorVm.Name = name;

            if (!ContactFieldValidator.IsValidName(name))
            {
                editorVm.NameError = "Nome do contato inválido (apenas letras e espaços).";
                editorVm.HasNameError = true;
                return (false, null);
            }

            if (name.Length > ContactFieldValidator.ContactNameMaxLength)
            {
                editorVm.NameError = $"O nome deve ter no máximo {ContactFieldValidator.ContactNameMaxLength} caracteres.";
                editorVm.HasNameError = true;
                return (false, null);
            }

            var normalizedPhone = ContactFieldValidator.NormalizePhone(editorVm.Phone ?? string.Empty);
            // The normalized phone must be 8 or 9 characters long: lengths 8 and 9 pass, 7 and 10
            // fail. The DDD is chosen separately.
            if (normalizedPhone.Length < 8 || normalizedPhone.Length > 9)
            {
                editorVm.PhoneError = "Informe um telefone válido (8 a 9 dígitos).";
                editorVm.HasPhoneError = true;
                return (false, null);
            }

            if (string.IsNullOrWhiteSpace(editorVm.SelectedGroupId))
            {
                editorVm.GroupError = "Selecione um grupo.";
                editorVm.HasGroupError = true;
                return (false, null);
            }

            var assinaturaId = CurrentAssinaturaId;
            if (!assinaturaId.HasValue)
            {
                editorVm.NameError = "Assinatura não disponível.";
                editorVm.HasNameError = true;
                return (false, null);
            }

            var dbGroups = await _contactListRepository.GetGroupsAsync(assinaturaId.Value);
            var dbLists = await _contactListRepository.GetListsAsync(assinaturaId.Value);

            var selectedGroup = dbGroups.FirstOrDefault(g => g.Id == editorVm.SelectedGroupId);
            // SelectedListId is read as a ListaNomeId; a non-numeric value becomes 0 and is looked
            // up like any other id.
            var selectedListBindingId = int.TryParse(editorVm.SelectedListId, out var parsedListBindingId)
                ? parsedListBindingId
                : 0;
            var selectedList = dbLists.FirstOrDefault(l => l.ListaNomeId == selectedListBindingId);
            if (selectedGroup is null)
            {
                editorVm.GroupError = "Selecione um grupo válido.";
                editorVm.HasGroupError = true;
                return (false, null);
            }

            // The list must belong to the chosen group; a list in group 4 is rejected when group 2
            // is chosen.
            if (selectedList is null || selectedList.GroupId != selectedGroup.Id)
            {
                editorVm.ListError = "Selecione uma lista válida para o grupo selecionado.";
                editorVm.HasListError = true;
                return (false, null);
            }

            // Parameter length errors are shown on the name field.
            if (!IsValidParm(editorVm.Parm1) || !IsValidParm(editorVm.Parm2) || !IsValidParm(editorVm.Parm3) || !IsValidParm(editorVm.Parm4) || !IsValidParm(editorVm.Parm5))
            {
                editorVm.NameError = $"Os parâmetros devem ter no máximo {ContactFieldValidator.ParmMaxLength} caracteres.";
                editorVm.HasNameError = true;
                return (false, null);
            }

            // The group Id is parsed only after it has matched a stored group.
            var groupId = int.Parse(selectedGroup.Id);
            var listName = selectedList.Name;
            var listaNomeId = selectedList.ListaNomeId;

            try
            {
                int? dddId = null;
                // The DDD id comes from the account service. When there is no account service, or
                // it returns no id, the DDD is reported as invalid.
                if (_accountService is not null)
                    dddId = await _accountService.GetDddIdAsync(editorVm.SelectedDdd, CancellationToken.None);
                if (dddId == null)
                {
                    editorVm.DddError = "DDD inválido.";
                    editorVm.HasDddError = true;
                    return (false, null);
                }

                // A phone counts as a duplicate only within the same subscription, group, list and
                // DDD.
                if (await _contactListRepository.PhoneExistsWithDddAsync(assinaturaId.Value, groupId, listaNomeId, dddId.Value, normalizedPhone))
                {
                    editorVm.PhoneError = "Já existe um contato com este telefone nesta lista.";
                    editorVm.HasPhoneError = true;
                    return (false, null);
                }

                // Blank parameters and notes are stored as null and the others are trimmed; new
                // contacts start as Valid.
                var contact = new Contact
                {
                    Name = name,
                    Phone = normalizedPhone,
                    DddId = dddId.Value,
                    Group = selectedGroup.Name,
                    List = listName,
                    Status = ContactStatus.Valid,
                    Parm1 = string.IsNullOrWhiteSpace(editorVm.Parm1) ? null : editorVm.Parm1.Trim(),
                    Parm2 = string.IsNullOrWhiteSpace(editorVm.Parm2) ? null : editorVm.Parm2.Trim(),
                    Parm3 = string.IsNullOrWhiteSpace(editorVm.Parm3) ? null : editorVm.Parm3.Trim(),
                    Parm4 = string.IsNullOrWhiteSpace(editorVm.Parm4) ? null : editorVm.Parm4.Trim(),
                    Parm5 = string.IsNullOrWhiteSpace(editorVm.Parm5) ? null : editorVm.Parm5.Trim(),
                    Notes = string.IsNullOrWhiteSpace(editorVm.Notes) ? null : editorVm.Notes.Trim()
                };

                await _contactListRepository.InsertContactAsync(contact, listaNomeId, groupId, assinaturaId.Value, dddId.Value);
                return (true, null);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Erro ao adicionar contato");
                return (false, "Falha ao adicionar contato.");
            }
        };

        // The returned Contact is built from the editor fields and serves only the toast; the
        // saved record was inserted by the delegate.
        var result = OpenContactEditor(editorVm);
        if (result is null) return;

        // The success toast appears only if the full reload succeeds.
        if (await LoadContactsAsync())
            _toastService.Success($"Contato \"{result.Name}\" adicionado.");
    }

    /// <summary>
    /// Edits a contact with the same checks as AddContactAsync, starting from the stored record
    /// found by Id. The editor is filled from a clone of that record, and the save keeps its Status
    /// and excludes its own Id from the duplicate-phone check.
    /// </summary>
    [RelayCommand]
    private async Task EditContactAsync(Contact? contact)
    {
        if (contact is null) return;

        if (!await EnsureSubscriptionAsync()) return;

        var headersOk = await LoadParameterHeadersAsync();
        if (!headersOk)
        {
            _toastService.Error("Não foi possível carregar os parâmetros.");
            return;
        }

        var assinaturaId = CurrentAssinaturaId;
        if (!assinaturaId.HasValue) return;

        var dbContacts = await _contactListRepository.GetContactsAsync(assinaturaId.Value);
        var currentContact = dbContacts.FirstOrDefault(c => c.Id == contact.Id);
        if (currentContact is null)
        {
            _toastService.Error("O contato não foi encontrado no banco de dados.");
            return;
        }

        var dbGroups = await _contactListRepository.GetGroupsAsync(assinaturaId.Value);
        var dbLists = await _contactListRepository.GetListsAsync(assinaturaId.Value);
        var clone = currentContact.Clone();
        // The contact's current list, found by ListaNomeId; null when the contact has no list or
        // the list no longer exists.
        var selectedList = clone.ListaNomeId.HasValue
            ? dbLists.FirstOrDefault(l => l.ListaNomeId == clone.ListaNomeId.Value)
            : null;

        var editorVm = new ContactEditViewModel
        {
            Name = ContactFieldValidator.NormalizeName(clone.Name),
            Phone = clone.Phone,
            SelectedDdd = clone.Ddd ?? string.Empty,
            Parm1 = clone.Parm1 ?? string.Empty,
            Parm2 = clone.Parm2 ?? string.Empty,
            Parm3 = clone.Parm3 ?? string.Empty,
            Parm4 = clone.Parm4 ?? string.Empty,
            Parm5 = clone.Parm5 ?? string.Empty,
            Notes = clone.Notes ?? string.Empty,
            IsNew = false,
            AvailableGroups = new ObservableCollection<ContactGroup>(dbGroups),
            AvailableLists = new ObservableCollection<ContactList>(dbLists),
            AvailableDdds  = new ObservableCollection<string>(await _dbCredentialService.GetDddListAsync())
        };

        editorVm.Parm1Label = Parm1ColumnHeader;
        editorVm.Parm2Label = Parm2ColumnHeader;
        editorVm.Parm3Label = Parm3ColumnHeader;
        editorVm.Parm4Label = Parm4ColumnHeader;
        editorVm.Parm5Label = Parm5ColumnHeader;

        editorVm.SelectedGroupId = clone.GroupId.HasValue ? clone.GroupId.Value.ToString() : string.Empty;
        editorVm.InitializeFiltering();
        // After InitializeFiltering builds FilteredLists, the contact's own list is appended if
        // the filter left it out, so the editor can show it. SelectedListId is then set to that
        // list's Id.
        if (selectedList is not null && editorVm.FilteredLists.All(l => l.Id != selectedList.Id))
            editorVm.FilteredLists.Add(selectedList);
        editorVm.SelectedListId = selectedList?.Id ?? string.Empty;
        editorVm.SaveDelegate = async () =>
        {
            if (!await EnsureSubscriptionAsync())
                return (false, "Sua assinatura está suspensa. Renove antes de continuar.");

            var name = ContactFieldValidator.NormalizeName(editorVm.Name);
            editorVm.Name = name;

            if (!ContactFieldValidator.IsValidName(name))
            {
                editorVm.NameError = "Nome do contato inválido (apenas letras e espaços).";
                editorVm.HasNameError = true;
                return (false, null);
            }

            if (name.Length > ContactFieldValidator.ContactNameMaxLength)
            {
                editorVm.NameError = $"O nome deve ter no máximo {ContactFieldValidator.ContactNameMaxLength} caracteres.";
                editorVm.HasNameError = true;
                return (false, null);
            }

            var normalizedPhone = ContactFieldValidator.NormalizePhone(editorVm.Phone ?? string.Empty);
            if (normalizedPhone.Length < 8 || normalizedPhone.Length > 9)
            {
                editorVm.PhoneError = "Informe um telefone válido (8 a 9 dígitos).";
                editorVm.HasPhoneError = true;
                return (false, null);
            }

            if (string.IsNullOrWhiteSpace(editorVm.SelectedGroupId))
            {
                editorVm.GroupError = "Selecione um grupo.";
                editorVm.HasGroupError = true;
                return (false, null);
            }

            var assinaturaId = CurrentAssinaturaId;
            if (!assinaturaId.HasValue)
            {
                editorVm.NameError = "Assinatura não disponível.";
                editorVm.HasNameError = true;
                return (false, null);
            }

            var dbGroups = await _contactListRepository.GetGroupsAsync(assinaturaId.Value);
            var dbLists = await _contactListRepository.GetListsAsync(assinaturaId.Value);

            var selectedGroup = dbGroups.FirstOrDefault(g => g.Id == editorVm.SelectedGroupId);
            if (selectedGroup is null)
            {
                editorVm.GroupError = "Selecione um grupo válido.";
                editorVm.HasGroupError = true;
                return (false, null);
            }

            // Unlike AddContactAsync, an empty list choice has its own message here.
            if (string.IsNullOrWhiteSpace(editorVm.SelectedListId))
            {
                editorVm.ListError = "Selecione uma lista.";
                editorVm.HasListError = true;
                return (false, null);
            }

            var selectedListBindingId = int.TryParse(editorVm.SelectedListId, out var parsedListBindingId)
                ? parsedListBindingId
                : 0;
            var resolvedList = dbLists.FirstOrDefault(l => l.ListaNomeId == selectedListBindingId);

            if (resolvedList is null)
            {
                editorVm.ListError = "A lista selecionada não foi encontrada.";
                editorVm.HasListError = true;
                return (false, null);
            }

            // A list without a group is rejected before the groups are compared.
            if (string.IsNullOrWhiteSpace(resolvedList.GroupId))
            {
                editorVm.ListError = $"A lista \"{resolvedList.Name}\" não está associada a nenhum grupo.";
                editorVm.HasListError = true;
                return (false, null);
            }

            if (resolvedList.GroupId != selectedGroup.Id)
            {
                editorVm.ListError = $"A lista \"{resolvedList.Name}\" não está associada ao grupo \"{selectedGroup.Name}\". Escolha uma lista pertencente a esse grupo.";
                editorVm.HasListError = true;
                return (false, null);
            }

            if (!IsValidParm(editorVm.Parm1) || !IsValidParm(editorVm.Parm2) || !IsValidParm(editorVm.Parm3) || !IsValidParm(editorVm.Parm4) || !IsValidParm(editorVm.Parm5))
            {
                editorVm.NameError = $"Os parâmetros devem ter no máximo {ContactFieldValidator.ParmMaxLength} caracteres.";
                editorVm.HasNameError = true;
                return (false, null);
            }

            var selectedGroupId = int.Parse(selectedGroup.Id);
            var selectedListName = resolvedList.Name;
            var selectedListaNomeId = resolvedList.ListaNomeId;

            try
            {
                int? dddId = null;
                if (_accountService is not null)
                    dddId = await _accountService.GetDddIdAsync(editorVm.SelectedDdd, CancellationToken.None);
                if (dddId == null)
                {
                    editorVm.DddError = "DDD inválido.";
                    editorVm.HasDddError = true;
                    return (false, null);
                }

                // The last argument is this contact's id, so its own phone does not count as a
                // duplicate.
                if (await _contactListRepository.PhoneExistsWithDddAsync(
                    assinaturaId.Value,
                    selectedGroupId,
                    selectedListaNomeId,
                    dddId.Value,
                    normalizedPhone,
                    int.Parse(clone.Id)))
                {
                    editorVm.PhoneError = "Já existe outro contato com este telefone nesta lista.";
                    editorVm.HasPhoneError = true;
                    return (false, null);
                }

                // The status is carried over from the stored contact; every other field comes from
                // the editor.
                var updated = new Contact
                {
                    Id = clone.Id,
                    Name = name,
                    Phone = normalizedPhone,
                    DddId = dddId.Value,
                    Group = selectedGroup.Name,
                    List = selectedListName,
                    Status = clone.Status,
                    Parm1 = string.IsNullOrWhiteSpace(editorVm.Parm1) ? null : editorVm.Parm1.Trim(),
                    Parm2 = string.IsNullOrWhiteSpace(editorVm.Parm2) ? null : editorVm.Parm2.Trim(),
                    Parm3 = string.IsNullOrWhiteSpace(editorVm.Parm3) ? null : editorVm.Parm3.Trim(),
                    Parm4 = string.IsNullOrWhiteSpace(editorVm.Parm4) ? null : editorVm.Parm4.Trim(),
                    Parm5 = string.IsNullOrWhiteSpace(editorVm.Parm5) ? null : editorVm.Parm5.Trim(),
                    Notes = string.IsNullOrWhiteSpace(editorVm.Notes) ? null : editorVm.Notes.Trim()
                };

                var updateResult = await _contactListRepository.UpdateContactAsync(
                    updated,
                    selectedListaNomeId,
                    selectedGroupId,
                    assinaturaId.Value,
                    dddId.Value);

                // Repository failures are mapped to a field: InvalidGroup to the group field,
                // InvalidList and ListNotInGroup to the list field, NotFound and anything else to
                // the name field. The repository's message takes precedence over the defaults.
                if (!updateResult.Success)
                {
                    switch (updateResult.Reason)
                    {
                        case ContactUpdateFailure.InvalidGroup:
                            editorVm.GroupError = updateResult.Message ?? "Selecione um grupo válido.";
                            editorVm.HasGroupError = true;
                            break;
                        case ContactUpdateFailure.InvalidList:
                        case ContactUpdateFailure.ListNotInGroup:
                            editorVm.ListError = updateResult.Message ?? "Selecione uma lista válida para o grupo selecionado.";
                            editorVm.HasListError = true;
                            break;
                        case ContactUpdateFailure.NotFound:
                            editorVm.NameError = updateResult.Message ?? "O contato não foi encontrado no banco de dados.";
                            editorVm.HasNameError = true;
                            break;
                        default:
                            editorVm.NameError = updateResult.Message ?? "Falha ao atualizar contato.";
                            editorVm.HasNameError = true;
                            break;
                    }
                    return (false, null);
                }
                return (true, null);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Erro ao editar contato");
                return (false, "Falha ao atualizar contato.");
            }
        };

        var result = OpenContactEditor(editorVm);
        if (result is null) return;

        if (await LoadContactsAsync())
            _toastService.Success($"Contato \"{result.Name}\" atualizado.");
    }

    /// <summary>
    /// Deletes one contact after confirmation, checking the licence before and after the dialog.
    /// The id is parsed from the contact's string Id, and a parse error is caught together with
    /// repository errors.
    /// </summary>
    [RelayCommand]
    private async Task DeleteContactAsync(Contact? contact)
    {
        if (contact is null) return;
        if (!await EnsureSubscriptionAsync()) return;
        if (!_dialogService.Confirm("Excluir contato", $"Tem certeza de que deseja excluir o contato \"{contact.Name}\"?\n\nEssa ação não poderá ser desfeita."))
            return;

        if (!await EnsureSubscriptionAsync()) return;
        var assinaturaId = CurrentAssinaturaId;
        if (!assinaturaId.HasValue) return;

        try
        {
            var deleted = await _contactListRepository.DeleteContactAsync(int.Parse(contact.Id), assinaturaId.Value);
            // A false result means nothing was deleted, so the ticked set and the grid stay as
            // they were.
            if (!deleted)
            {
                _toastService.Error("Falha ao excluir contato.");
                return;
            }

            // Removed from the ticked set before the reload, so the count recomputed by the reload
            // excludes it.
            _selectedContactIds.Remove(contact.Id);

            if (await LoadContactsAsync())
                _toastService.Success($"Contato \"{contact.Name}\" excluído.");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Erro ao excluir contato");
            _toastService.Error("Falha ao excluir contato.");
        }
    }

    /// <summary>
    /// Imports an xlsx file in two steps. The xlsx service first builds a preview against the
    /// current groups, lists and contacts; then, if the user confirms in the preview window, the
    /// import runs inside that window's confirm callback.
    /// </summary>
    [RelayCommand]
    private async Task ImportContactsAsync()
    {
        if (!await EnsureSubscriptionAsync()) return;

        var assinaturaId = CurrentAssinaturaId;
        if (!assinaturaId.HasValue) return;

        // The file is chosen before the action timer starts, so a cancelled file dialog logs no
        // action.
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Importar contatos",
            Filter = "Arquivos Excel|*.xlsx|Todos os arquivos|*.*",
            Multiselect = false
        };

        if (dialog.ShowDialog() != true) return;

        using var timer = _actionLog.BeginAction("ImportContacts", nameof(RecipientsViewModel));
        try
        {
            var headersOk = await LoadParameterHeadersAsync();
            if (!headersOk)
            {
                _toastService.Error("Não foi possível carregar os parâmetros.");
                return;
            }

            var dbGroups = await _contactListRepository.GetGroupsAsync(assinaturaId.Value);
            var dbLists = await _contactListRepository.GetListsAsync(assinaturaId.Value);
            var dbContacts = await _contactListRepository.GetContactsAsync(assinaturaId.Value);
            // The current captions are passed to the preview together with the stored data; they
            // were just loaded, and the import stops if they cannot be.
            var result = await _xlsxService.PreviewAsync(dialog.FileName, dbGroups, dbLists, dbContacts, Parm1ColumnHeader, Parm2ColumnHeader, Parm3ColumnHeader, Parm4ColumnHeader, Parm5ColumnHeader);

            // A fatal preview result ends the command and shows its first error.
            if (result.IsFatalError)
            {
                _toastService.Error($"Falha na importação. {result.Errors.First()}");
                return;
            }

            var previewVm = new ContactImportPreviewViewModel();
            previewVm.LoadFromResult(result, dialog.FileName, Parm1ColumnHeader, Parm2ColumnHeader, Parm3ColumnHeader, Parm4ColumnHeader, Parm5ColumnHeader);
            // Set by the callback and read after the modal window closes; the window's own dialog
            // result is not used.
            var importSucceeded = false;
            // Runs while the preview window is open, reporting progress through the given
            // IProgress. The licence is checked again because the preview can stay open for a
            // while. InvalidOperationException messages are returned to the window as they are;
            // other errors get a generic message, with full details in the log.
            previewVm.OnConfirmImportAsync = async (IProgress<int>? progress) =>
            {
                try
                {
                    if (!await EnsureSubscriptionAsync())
                        return (false, "Assinatura indisponível para concluir a importação.");

                    var counts = await _contactListRepository.ImportAsync(
                        assinaturaId.Value, result.Rows, progress);

                    // The toast combines the repository counts with the invalid and duplicate
                    // counts found by the preview.
                    var message =
                        $"Importação concluída: {counts.GroupsInserted} grupos criados, {counts.GroupsUpdated} atualizados, {counts.GroupsReused} reutilizados, " +
                        $"{counts.ListsInserted} listas criadas, {counts.ListsUpdated} atualizadas, {counts.ListsReused} reutilizadas, " +
                        $"{counts.ContactsInserted} contatos inseridos, {counts.ContactsUpdated} atualizados, " +
                        $"{result.InvalidCount} inválidos, {result.DuplicateCount} duplicados.";

                    _toastService.Success(message);
                    timer.Complete();
                    importSucceeded = true;
                    return (true, null);
                }
                catch (InvalidOperationException ex)
                {
                    timer.Fail(ex);
                    Log.Warning(ex, "Validação ao importar contatos. Arquivo={FileName}", dialog.FileName);
                    return (false, ex.Message);
                }
                catch (Exception ex)
                {
                    timer.Fail(ex);
                    Log.Error(ex, "Erro ao importar contatos. Arquivo={FileName}, AssinaturaId={AssinaturaId}, Linhas={Rows}", dialog.FileName, assinaturaId.Value, result.Rows.Count);
                    return (false, "Não foi possível concluir a importação. Os detalhes técnicos foram registrados no log. Tente novamente ou contate o suporte.");
                }
            };

            OpenImportPreview(previewVm);
            // Reloaded only after a confirmed, successful import.
            if (importSucceeded) await LoadContactsAsync();
        }
        catch (InvalidOperationException ex)
        {
            timer.Fail(ex);
            Log.Warning(ex, "Validação ao importar contatos");
            _toastService.Error(ex.Message);
        }
        catch (Exception ex)
        {
            timer.Fail(ex);
            Log.Error(ex, "Erro ao importar contatos");
            _toastService.Error("Erro inesperado durante a importação.");
        }
    }

    /// <summary>
    /// Exports every group, list and contact of the subscription. The data is read before the save
    /// dialog opens, so the file holds the data as it was at that moment.
    /// </summary>
    [RelayCommand]
    private async Task ExportAllContactsAsync()
    {
        if (!await EnsureSubscriptionAsync()) return;

        var assinaturaId = CurrentAssinaturaId;
        if (!assinaturaId.HasValue) return;

        var dbGroups = await _contactListRepository.GetGroupsAsync(assinaturaId.Value);
        var dbLists = await _contactListRepository.GetListsAsync(assinaturaId.Value);
        var dbContacts = await _contactListRepository.GetContactsAsync(assinaturaId.Value);

        // The default file name carries the current date as day, month and four-digit year with no
        // separators.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Exportar todos os dados",
            Filter = "Arquivos Excel|*.xlsx",
            FileName = $"Bellalio-Exportacao-{DateTime.Now:ddMMyyyy}.xlsx"
        };
        if (dialog.ShowDialog() != true) return;

        using var timer = _actionLog.BeginAction("ExportContacts", nameof(RecipientsViewModel));
        try
        {
            await _xlsxService.ExportAsync(dialog.FileName, dbGroups, dbLists, dbContacts, Parm1ColumnHeader, Parm2ColumnHeader, Parm3ColumnHeader, Parm4ColumnHeader, Parm5ColumnHeader);
            // The counts come from the data read before the dialog.
            _toastService.Success($"Exportação concluída: {dbGroups.Count} grupos, {dbLists.Count} listas e {dbContacts.Count} contatos exportados.");
            timer.Complete();
        }
        catch (Exception ex)
        {
            timer.Fail(ex);
            Log.Error(ex, "Erro ao exportar contatos");
            _toastService.Error("Erro ao exportar contatos.");
        }
    }

    /// <summary>
    /// Edits the five parameter captions in a modal window; a subscription is required and its
    /// absence gives a warning toast.
    /// </summary>
    [RelayCommand]
    private async Task EditParametersAsync()
    {
        var assinaturaId = CurrentAssinaturaId;
        if (!assinaturaId.HasValue)
        {
            _toastService.Warning("Assinatura não disponível para configurar parâmetros.");
            return;
        }

        using var timer = _actionLog.BeginAction("OpenColumnParameters", nameof(RecipientsViewModel));
        try
        {
            // The editor gets the stored values as they are, blank ones included, not the "ParmN"
            // defaults.
            var (h1, h2, h3, h4, h5) = await _contactListRepository.GetParametersAsync(assinaturaId.Value);
            var vm = new ContactColumnParametersViewModel
            {
                Parm1 = h1,
                Parm2 = h2,
                Parm3 = h3,
                Parm4 = h4,
                Parm5 = h5
            };

            var window = new Window
            {
                Title = "Parâmetros",
                Width = 700,
                SizeToContent = SizeToContent.Height,
                MinHeight = 400,
                MaxHeight = System.Windows.SystemParameters.WorkArea.Height * 0.85,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.ToolWindow,
                Owner = System.Windows.Application.Current.MainWindow,
                Content = new ContactColumnParametersView { DataContext = vm }
            };
            // The view model's CloseRequested event sets the dialog result and closes the window;
            // every editor window in this class uses the same pattern.
            vm.CloseRequested += (s, applied) => { window.DialogResult = applied; window.Close(); };

            if (window.ShowDialog() == true)
            {
                // Values are trimmed before saving, then read back, and blank ones fall back to
                // their defaults as in LoadParameterHeadersAsync.
                var ok = await _contactListRepository.UpdateParametersAsync(
                    assinaturaId.Value, vm.Parm1.Trim(), vm.Parm2.Trim(), vm.Parm3.Trim(), vm.Parm4.Trim(), vm.Parm5.Trim());
                if (!ok)
                {
                    _toastService.Error("Não foi possível salvar os parâmetros.");
                    return;
                }
                var (newH1, newH2, newH3, newH4, newH5) = await _contactListRepository.GetParametersAsync(assinaturaId.Value);
                Parm1ColumnHeader = string.IsNullOrWhiteSpace(newH1) ? "Parm1" : newH1;
                Parm2ColumnHeader = string.IsNullOrWhiteSpace(newH2) ? "Parm2" : newH2;
                Parm3ColumnHeader = string.IsNullOrWhiteSpace(newH3) ? "Parm3" : newH3;
                Parm4ColumnHeader = string.IsNullOrWhiteSpace(newH4) ? "Parm4" : newH4;
                Parm5ColumnHeader = string.IsNullOrWhiteSpace(newH5) ? "Parm5" : newH5;
                _toastService.Success("Parâmetros salvos.");
            }
            // Also reached when the window is closed without saving, so that case is logged as a
            // completed action.
            timer.Complete();
        }
        catch (Exception ex)
        {
            timer.Fail(ex);
            Log.Error(ex, "Erro ao abrir parâmetros");
            _toastService.Error("Não foi possível abrir os parâmetros.");
        }
    }

    [RelayCommand]
    private void SetFilterField(string? field)
    {
        FilterField = field ?? "Todos";
    }

    /// <summary>
    /// Each setter that actually changes its value starts its own reload, so this can start up to
    /// two reloads, which run one after the other.
    /// </summary>
    [RelayCommand]
    private void ClearFilters()
    {
        SearchText = string.Empty;
        FilterField = "Todos";
    }

    /// <summary>
    /// Rebuilds FilteredLists from Lists: every list when no group is selected, otherwise the lists
    /// whose GroupId string equals the group's Id. It must run again whenever Lists or
    /// SelectedGroup changes.
    /// </summary>
    private void UpdateFilteredLists()
    {
        if (SelectedGroup is null)
        {
            FilteredLists = new ObservableCollection<ContactList>(Lists);
            return;
        }

        FilteredLists = new ObservableCollection<ContactList>(
            Lists.Where(l => l.GroupId == SelectedGroup.Id));
    }

    /// <summary>
    /// Given both a source and a name, the header is "source -&gt; name". When a selection hook
    /// passes a null name, it falls back to the open list, then the selected group, then empty.
    /// Deselecting the group while list "Promo" is open gives "Lista -&gt; Promo".
    /// </summary>
    private void UpdateHeaderTitle(string? source = null, string? name = null)
    {
        if (source is not null && name is not null)
            HeaderTitle = $"{source} -> {name}";
        else if (SelectedList is not null)
            HeaderTitle = $"Lista -> {SelectedList.Name}";
        else if (SelectedGroup is not null)
            HeaderTitle = $"Grupo -> {SelectedGroup.Name}";
        else
            HeaderTitle = string.Empty;
    }

    /// <summary>
    /// Applies the selected group, the selected list and the search, in that order, lazily, and
    /// materializes the result once. Unlike ApplyFilters it does not require an open list, so the
    /// public getters can return the contacts of a group alone.
    /// </summary>
    private List<Contact> GetFilteredContacts(IReadOnlyList<Contact> contacts)
    {
        IEnumerable<Contact> filtered = contacts;

        // A contact's GroupId is an int and a group's Id is a string, so the comparison goes
        // through ToString; contacts without a group never match a selected group.
        if (SelectedGroup is not null)
            filtered = filtered.Where(c => c.GroupId.HasValue && c.GroupId.Value.ToString() == SelectedGroup.Id);

        if (SelectedList is not null)
            filtered = filtered.Where(c => c.ListaNomeId == SelectedList.ListaNomeId);

        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            var search = SearchText.Trim();
            filtered = FilterField switch
            {
                "Nome" => filtered.Where(c => c.Name?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false),
                "Fone" => filtered.Where(c => c.Phone?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false),
                "Parm1" => filtered.Where(c => c.Parm1?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false),
                "Parm2" => filtered.Where(c => c.Parm2?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false),
                "Parm3" => filtered.Where(c => c.Parm3?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false),
                "Parm4" => filtered.Where(c => c.Parm4?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false),
                "Parm5" => filtered.Where(c => c.Parm5?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false),
                _ => filtered.Where(c => 
                    (c.Name?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (c.Phone?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (c.Parm1?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (c.Parm2?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (c.Parm3?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (c.Parm4?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (c.Parm5?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false))
            };
        }

        return [.. filtered];
    }

    /// <summary>
    /// Turns a contact snapshot into the grid contents and the mutually exclusive Show* flags.
    /// HasContacts must already describe the snapshot, which is why callers run RecalculateCounts
    /// first.
    /// </summary>
    private void ApplyFilters(IReadOnlyList<Contact> contacts)
    {
        var hasList = SelectedList is not null;

        HasActiveFilters = !string.IsNullOrWhiteSpace(SearchText) || FilterField != "Todos";

        // Sem lista escolhida: estado inicial (mensagem de instrução).
        if (!hasList)
        {
            FilteredContacts = new ObservableCollection<Contact>();
            ShowInitialState = !HasLoadError;
            ShowEmptyState = false;
            ShowNoSelectionResults = false;
            ShowNoResults = false;
            ShowTable = false;
            return;
        }

        var filtered = GetFilteredContacts(contacts);

        // Reflete os contatos escolhidos na grade (checkbox marcado/desmarcado).
        foreach (var c in filtered)
            c.IsSelected = _selectedContactIds.Contains(c.Id);

        FilteredContacts = new ObservableCollection<Contact>(filtered);
        ShowInitialState = false;
        // Without a load error: no contacts at all gives ShowEmptyState. Contacts that exist but
        // none matching gives ShowNoSelectionResults with no active filter, or ShowNoResults with
        // one. Any match gives ShowTable. With 120 contacts and a search "ana" matching none,
        // ShowNoResults is true and ShowTable false. A load error turns all four off.
        ShowEmptyState = !HasLoadError && !HasContacts;
        ShowNoSelectionResults = !HasLoadError && filtered.Count == 0 && !HasActiveFilters && HasContacts;
        ShowNoResults = !HasLoadError && HasContacts && HasActiveFilters && filtered.Count == 0;
        ShowTable = !HasLoadError && filtered.Count > 0;
    }

    /// <summary>
    /// TotalCount is the size of the whole snapshot. SelectedCount is the number of ticked ids,
    /// which may include ids absent from this snapshot. The count is pushed to the sending state
    /// service every time.
    /// </summary>
    private void RecalculateCounts(IReadOnlyList<Contact> contacts)
    {
        TotalCount = contacts.Count;
        SelectedCount = _selectedContactIds.Count;
        _sendingState.UpdateSelectedRecipientCount(SelectedCount);
        HasContacts = contacts.Count > 0;
    }
    /// <summary>
    /// Validates a contact and reports the first problem as a warning toast rather than as a field
    /// error. The normalized phone must be between 10 and PhoneMaxLength characters long. The name
    /// is normalized on the contact only when every check passes, and normalizedPhone stays empty
    /// if a name check fails.
    /// </summary>
    private bool TryValidateContact(Contact contact, out string normalizedPhone)
    {
        normalizedPhone = string.Empty;

        if (!ContactFieldValidator.IsValidName(contact.Name))
        {
            _toastService.Warning("Nome do contato inválido (apenas letras e espaços).");
            return false;
        }

        if (contact.Name.Trim().Length > ContactFieldValidator.ContactNameMaxLength)
        {
            _toastService.Warning($"O nome deve ter no máximo {ContactFieldValidator.ContactNameMaxLength} caracteres.");
            return false;
        }

        normalizedPhone = ContactFieldValidator.NormalizePhone(contact.Phone ?? string.Empty);
        if (normalizedPhone.Length < 10 || normalizedPhone.Length > ContactFieldValidator.PhoneMaxLength)
        {
            _toastService.Warning("Informe um telefone válido (10 a 13 dígitos).");
            return false;
        }

        if (!IsValidParm(contact.Parm1) || !IsValidParm(contact.Parm2) || !IsValidParm(contact.Parm3) || !IsValidParm(contact.Parm4) || !IsValidParm(contact.Parm5))
        {
            _toastService.Warning($"Os parâmetros devem ter no máximo {ContactFieldValidator.ParmMaxLength} caracteres.");
            return false;
        }

        contact.Name = ContactFieldValidator.NormalizeName(contact.Name);
        return true;
    }

    /// <summary>
    /// Blank values always pass; other values are measured after trimming, so "  abc  " counts as 3
    /// characters.
    /// </summary>
    private static bool IsValidParm(string? value) =>
        string.IsNullOrWhiteSpace(value) || value.Trim().Length <= ContactFieldValidator.ParmMaxLength;

    /// <summary>
    /// Shows the group editor modally over the main window, sized to its content up to 85% of the
    /// work area height. Returns the editor's Name when the window closed with a true result,
    /// otherwise null.
    /// </summary>
    private string? OpenGroupEditor(GroupEditViewModel vm, string title)
    {
        var window = new Window
        {
            Title = title,
            Width = 400,
            SizeToContent = SizeToContent.Height,
            MinHeight = 200,
            MaxHeight = System.Windows.SystemParameters.WorkArea.Height * 0.85,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            ResizeMode = ResizeMode.NoResize,
            WindowStyle = WindowStyle.ToolWindow,
            Owner = System.Windows.Application.Current.MainWindow,
            Content = new GroupEditView { DataContext = vm }
        };
        vm.CloseRequested += (s, saved) => { window.DialogResult = saved; window.Close(); };

        return window.ShowDialog() == true ? vm.Name : null;
    }

    /// <summary>
    /// Same pattern as OpenGroupEditor, with a wider window and a larger minimum height for the
    /// list editor.
    /// </summary>
    private string? OpenListEditor(ListEditViewModel vm, string title)
    {
        var window = new Window
        {
            Title = title,
            Width = 440,
            SizeToContent = SizeToContent.Height,
            MinHeight = 260,
            MaxHeight = System.Windows.SystemParameters.WorkArea.Height * 0.85,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            ResizeMode = ResizeMode.NoResize,
            WindowStyle = WindowStyle.ToolWindow,
            Owner = System.Windows.Application.Current.MainWindow,
            Content = new ListEditView { DataContext = vm }
        };
        vm.CloseRequested += (s, saved) => { window.DialogResult = saved; window.Close(); };

        return window.ShowDialog() == true ? vm.Name : null;
    }

    /// <summary>
    /// On a true result, builds a display Contact from the editor: trimmed name and phone, group
    /// and list names looked up by the ids selected in the editor's own collections, and null for
    /// blank parameters and notes. It is not the record the repository saved.
    /// </summary>
    private Contact? OpenContactEditor(ContactEditViewModel editorVm)
    {
        // Ajusta o título: "Adicionar contato" (inclusão) vs "Editar contato" (edição).
        var title = editorVm.IsNew ? "Adicionar contato" : "Editar contato";
        var window = new Window
        {
            Title = title,
            Width = 900,
            SizeToContent = SizeToContent.Height,
            MinHeight = 400,
            MaxHeight = System.Windows.SystemParameters.WorkArea.Height * 0.85,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            ResizeMode = ResizeMode.NoResize,
            WindowStyle = WindowStyle.ToolWindow,
            Owner = System.Windows.Application.Current.MainWindow,
            Content = new ContactEditView { DataContext = editorVm }
        };
        editorVm.CloseRequested += (s, saved) => { window.DialogResult = saved; window.Close(); };

        return window.ShowDialog() == true
            ? new Contact
            {
                Name = editorVm.Name.Trim(),
                Phone = editorVm.Phone.Trim(),
                Ddd = editorVm.SelectedDdd,
                Group = string.IsNullOrWhiteSpace(editorVm.SelectedGroupId)
                    ? null
                    : editorVm.AvailableGroups.FirstOrDefault(g => g.Id == editorVm.SelectedGroupId)?.Name,
                List = editorVm.AvailableLists.FirstOrDefault(l => l.Id == editorVm.SelectedListId)?.Name,
                Parm1 = string.IsNullOrWhiteSpace(editorVm.Parm1) ? null : editorVm.Parm1.Trim(),
                Parm2 = string.IsNullOrWhiteSpace(editorVm.Parm2) ? null : editorVm.Parm2.Trim(),
                Parm3 = string.IsNullOrWhiteSpace(editorVm.Parm3) ? null : editorVm.Parm3.Trim(),
                Parm4 = string.IsNullOrWhiteSpace(editorVm.Parm4) ? null : editorVm.Parm4.Trim(),
                Parm5 = string.IsNullOrWhiteSpace(editorVm.Parm5) ? null : editorVm.Parm5.Trim(),
                Notes = string.IsNullOrWhiteSpace(editorVm.Notes) ? null : editorVm.Notes.Trim()
            }
            : null;
    }

    /// <summary>
    /// Opens a resizable, fixed-size preview window. Its dialog result is ignored, because the
    /// import outcome is reported through the confirm callback.
    /// </summary>
    private void OpenImportPreview(ContactImportPreviewViewModel vm)
    {
        var window = new Window
        {
            Title = "Pré-visualização da importação",
            Width = 1200,
            Height = 650,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            ResizeMode = ResizeMode.CanResize,
            WindowStyle = WindowStyle.ToolWindow,
            Owner = System.Windows.Application.Current.MainWindow,
            Content = new ContactImportPreviewView { DataContext = vm }
        };
        vm.CloseRequested += (s, confirmed) => { window.DialogResult = confirmed; window.Close(); };

        window.ShowDialog();
    }

    /// <summary>Marca/desmarca um contato na grade conforme o checkbox da linha.</summary>
    [RelayCommand]
    private void ToggleContactSelection(Contact? contact)
    {
        // Takes the contact's IsSelected as the wanted state and mirrors it into the ticked set,
        // so the choice survives reloads, where ApplyFilters sets IsSelected from that set.
        if (contact is null) return;
        if (contact.IsSelected)
            _selectedContactIds.Add(contact.Id!);
        else
            _selectedContactIds.Remove(contact.Id!);
        RecalculateSelectedCount();
    }

    /// <summary>Remove um contato escolhido pelo botão X na lista de escolhidos.</summary>
    [RelayCommand]
    private void RemoveFromSelection(Contact? contact)
    {
        // The given instance is unticked too, so it matches the set without waiting for a reload.
        if (contact is null) return;
        contact.IsSelected = false;
        _selectedContactIds.Remove(contact.Id!);
        RecalculateSelectedCount();
    }

    /// <summary>Atualiza o contador de contatos escolhidos (estado de seleção, não exige carregamento de dados).</summary>
    private void RecalculateSelectedCount()
    {
        // Unlike RecalculateCounts, it leaves TotalCount and HasContacts untouched.
        SelectedCount = _selectedContactIds.Count;
        _sendingState.UpdateSelectedRecipientCount(SelectedCount);
    }

    /// <summary>Contatos marcados pelo usuário na grade (independente dos filtros visíveis).</summary>
    public async Task<List<Contact>> GetSelectedContactsListAsync()
    {
        // Reads every contact afresh and keeps the ticked ones, in the repository's order; ticked
        // ids no longer in the database are skipped.
        var assinaturaId = CurrentAssinaturaId;
        if (!assinaturaId.HasValue) return [];
        var contacts = await _contactListRepository.GetContactsAsync(assinaturaId.Value);
        return [.. contacts.Where(c => _selectedContactIds.Contains(c.Id!))];
    }

    /// <summary>
    /// Applies the current group, list and search to a fresh read. Unlike the grid, it still
    /// returns matches when no list is open.
    /// </summary>
    public async Task<List<Contact>> GetFilteredContactsListAsync()
    {
        var assinaturaId = CurrentAssinaturaId;
        if (!assinaturaId.HasValue) return [];
        var contacts = await _contactListRepository.GetContactsAsync(assinaturaId.Value);
        return GetFilteredContacts(contacts);
    }

    /// <summary>
    /// Returns the first contact passing the current filters, else the first contact of the
    /// subscription, else null; with no subscription it returns null.
    /// </summary>
    public async Task<Contact?> GetFirstContactOrDefaultAsync()
    {
        var assinaturaId = CurrentAssinaturaId;
        if (!assinaturaId.HasValue) return null;
        var contacts = await _contactListRepository.GetContactsAsync(assinaturaId.Value);
        var filtered = GetFilteredContacts(contacts);
        return filtered.FirstOrDefault() ?? contacts.FirstOrDefault();
    }

    /// <summary>
    /// Computed on each read and never raised as a property change.
    /// </summary>
    public bool HasSelectionOrFilters => 
        SelectedGroup is not null || 
        SelectedList is not null || 
        HasActiveFilters;
}
