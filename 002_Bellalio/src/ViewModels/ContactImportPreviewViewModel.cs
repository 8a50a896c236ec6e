/*
 * Backs a dialog that previews a contact import before it is written. LoadFromResult copies a
 * ContactImportResult into observable counters, two stored contact lists, the Parm column headers
 * and the grid column definitions. ShowAll and ShowDuplicates swap the grid's collection between
 * the two stored lists. ConfirmAsync runs the caller-supplied OnConfirmImportAsync delegate with a
 * progress reporter and raises CloseRequested with true on success, while Cancel raises it with
 * false. While IsImporting is true, all four commands are disabled, because they share CanConfirm.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Bellalio.Models;

namespace Bellalio.ViewModels;

public partial class ContactImportPreviewViewModel : ObservableObject
{
#pragma warning disable MVVMTK0045
    [ObservableProperty]
    private ObservableCollection<Contact> _previewContacts = new();

    [ObservableProperty]
    private ObservableCollection<PreviewColumnDefinition> _columns = new();

    [ObservableProperty]
    private int _totalRecords;

    [ObservableProperty]
    private int _validCount;

    [ObservableProperty]
    private int _invalidCount;

    [ObservableProperty]
    private int _duplicateCount;

    [ObservableProperty]
    private bool _hasErrors;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private string _fileName = string.Empty;

    [ObservableProperty]
    private int _groupsToCreate;

    [ObservableProperty]
    private int _groupsToUpdate;

    [ObservableProperty]
    private int _listsToCreate;

    [ObservableProperty]
    private int _listsToUpdate;

    [ObservableProperty]
    private int _contactsToInsert;

    [ObservableProperty]
    private int _contactsToUpdate;

    [ObservableProperty]
    private string _parm1ColumnHeader = "Parm1";

    [ObservableProperty]
    private string _parm2ColumnHeader = "Parm2";

    [ObservableProperty]
    private string _parm3ColumnHeader = "Parm3";

    [ObservableProperty]
    private string _parm4ColumnHeader = "Parm4";

    [ObservableProperty]
    private string _parm5ColumnHeader = "Parm5";

    /// <summary>
    /// Changing this flag re-queries CanExecute on all four commands; without these attributes the
    /// buttons would stay enabled while the write runs.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    [NotifyCanExecuteChangedFor(nameof(CancelCommand))]
    [NotifyCanExecuteChangedFor(nameof(ShowDuplicatesCommand))]
    [NotifyCanExecuteChangedFor(nameof(ShowAllCommand))]
    private bool _isImporting;

    [ObservableProperty]
    private bool _showingDuplicates;

    [ObservableProperty]
    private double _importProgressPercent;

    [ObservableProperty]
    private string _importProgressText = string.Empty;
#pragma warning restore MVVMTK0045

    /// <summary>
    /// Source lists kept apart from PreviewContacts, so switching views rebuilds the grid from
    /// them; LoadFromResult replaces both wholesale.
    /// </summary>
    private List<Contact> _allContacts = new();
    private List<Contact> _duplicateContacts = new();

    /// <summary>
    /// The argument is true when the import was confirmed or completed and false when the user
    /// cancelled.
    /// </summary>
    public event EventHandler<bool>? CloseRequested;

    /// <summary>
    /// Executes the real import when the user confirms; receives progress 0–100 and updates the progress bar during the write.
    /// </summary>
    /// <returns>A tuple of (Success, ErrorMessage). When Success is true, ErrorMessage is ignored. When Success is false, ErrorMessage contains the error details.</returns>
    public Func<IProgress<int>, Task<(bool Success, string ErrorMessage)>>? OnConfirmImportAsync { get; set; }

    private bool CanConfirm()
    {
        return !IsImporting;
    }

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private async Task ConfirmAsync()
    {
        // Repeats the CanExecute check for callers that invoke the command without consulting
        // CanExecute first.
        if (IsImporting)
            return;

        // With no delegate assigned, confirming only closes the dialog with true, leaving any
        // write to whoever handles the close.
        if (OnConfirmImportAsync is null)
        {
            CloseRequested?.Invoke(this, true);
            return;
        }

        // Clears any error text set by LoadFromResult from the preview, so only errors from this
        // run are shown.
        IsImporting = true;
        HasErrors = false;
        ErrorMessage = string.Empty;
        ImportProgressPercent = 0;
        ImportProgressText = "0%";

        // Progress<int> posts each report to the synchronization context captured here, so the
        // bound properties are updated on that context; values are clamped, e.g. 130 shows as 100%
        // and -5 as 0%.
        var progress = new Progress<int>(p =>
        {
            var value = Math.Clamp(p, 0, 100);
            ImportProgressPercent = value;
            ImportProgressText = $"{value}%";
        });
        try
        {
            var (success, errorMessage) = await OnConfirmImportAsync(progress);
            if (success)
            {
                // Forced to 100 because the delegate is not required to report a final value
                // before returning.
                ImportProgressPercent = 100;
                ImportProgressText = "100%";
                CloseRequested?.Invoke(this, true);
            }
            else
            {
                // ✅ Mensagem isolada de importação: marca erro e deixa usuário voltar e corrigir
                HasErrors = true;
                // A blank or whitespace message falls back to a generic text, so the error area is
                // never empty when HasErrors is true.
                ErrorMessage = string.IsNullOrWhiteSpace(errorMessage) 
                    ? "Não foi possível concluir a importação. Os detalhes técnicos foram registrados no log."
                    : errorMessage;
            }
        }
        catch (Exception)
        {
            // The exception's details are not shown; the dialog stays open with a generic message
            // so the user can retry.
            HasErrors = true;
            ErrorMessage = "Não foi possível concluir a importação. Os detalhes técnicos foram registrados no log. Tente novamente ou contate o suporte.";
        }
        finally
        {
            // Runs on success, failure and exception alike, re-enabling all commands.
            IsImporting = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private void Cancel()
    {
        CloseRequested?.Invoke(this, false);
    }

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private void ShowDuplicates()
    {
        // A new collection instance is assigned instead of mutating the current one, so the grid
        // rebinds through the property change.
        PreviewContacts = new ObservableCollection<Contact>(_duplicateContacts);
        ShowingDuplicates = true;
    }

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private void ShowAll()
    {
        PreviewContacts = new ObservableCollection<Contact>(_allContacts);
        ShowingDuplicates = false;
    }

    public void LoadFromResult(
        ContactImportResult result,
        string filePath,
        string? parm1Label = null,
        string? parm2Label = null,
        string? parm3Label = null,
        string? parm4Label = null,
        string? parm5Label = null)
    {
        // Only the file name is kept for display; the directory part is dropped.
        FileName = Path.GetFileName(filePath);

        // Store all contacts and duplicates
        _allContacts = result.ImportedContacts.ToList();
        _duplicateContacts = result.DuplicateContacts.ToList();

        PreviewContacts = new ObservableCollection<Contact>(_allContacts);
        ShowingDuplicates = false;

        TotalRecords = result.TotalRecords;
        ValidCount = result.ValidCount;
        InvalidCount = result.InvalidCount;
        DuplicateCount = result.DuplicateCount;
        // Errors are joined one per line, e.g. ["a", "b"] becomes "a\nb"; without errors the text
        // is cleared.
        HasErrors = result.HasErrors;
        ErrorMessage = result.HasErrors
            ? string.Join("\n", result.Errors)
            : string.Empty;

        GroupsToCreate = result.GroupsToCreate;
        GroupsToUpdate = result.GroupsToUpdate;
        ListsToCreate = result.ListsToCreate;
        ListsToUpdate = result.ListsToUpdate;
        ContactsToInsert = result.ContactsToInsert;
        ContactsToUpdate = result.ContactsToUpdate;

        // Null, empty or whitespace labels fall back to the default header, e.g. "  " becomes
        // "Parm1".
        Parm1ColumnHeader = string.IsNullOrWhiteSpace(parm1Label)
            ? "Parm1"
            : parm1Label;
        Parm2ColumnHeader = string.IsNullOrWhiteSpace(parm2Label)
            ? "Parm2"
            : parm2Label;
        Parm3ColumnHeader = string.IsNullOrWhiteSpace(parm3Label)
            ? "Parm3"
            : parm3Label;
        Parm4ColumnHeader = string.IsNullOrWhiteSpace(parm4Label)
            ? "Parm4"
            : parm4Label;
        Parm5ColumnHeader = string.IsNullOrWhiteSpace(parm5Label)
            ? "Parm5"
            : parm5Label;

        // Built after the headers are resolved, so the Parm columns copy the final header strings;
        // later changes to Parm1ColumnHeader and the others do not reach these definitions. Name
        // is the only column flagged IsStar.
        Columns = new ObservableCollection<PreviewColumnDefinition>
        {
            new() { Header = "Grupo", BindingPath = "Group", Width = 110, MinWidth = 80 },
            new() { Header = "Lista", BindingPath = "List", Width = 110, MinWidth = 80 },
            new() { Header = "Nome", BindingPath = "Name", Width = 0, MinWidth = 120, IsStar = true },
            new() { Header = "DDD", BindingPath = "Ddd", Width = 60, MinWidth = 50 },
            new() { Header = "Fone", BindingPath = "Phone", Width = 120, MinWidth = 100 },
            new() { Header = Parm1ColumnHeader, BindingPath = "Parm1", Width = 80, MinWidth = 60 },
            new() { Header = Parm2ColumnHeader, BindingPath = "Parm2", Width = 80, MinWidth = 60 },
            new() { Header = Parm3ColumnHeader, BindingPath = "Parm3", Width = 80, MinWidth = 60 },
            new() { Header = Parm4ColumnHeader, BindingPath = "Parm4", Width = 80, MinWidth = 60 },
            new() { Header = Parm5ColumnHeader, BindingPath = "Parm5", Width = 80, MinWidth = 60 }
        };
    }
}
