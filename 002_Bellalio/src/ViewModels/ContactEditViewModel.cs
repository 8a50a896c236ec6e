/*
 * Backs a contact edit form: it holds the editable fields, the groups and lists to pick from, and
 * one error text plus flag per field. Choosing a group narrows FilteredLists to that group's
 * lists, and assigning a new AvailableLists refilters while keeping a still-valid list choice.
 * Saving checks name, phone and DDD locally, then awaits the SaveDelegate supplied by the host.
 * CloseRequested is raised with true only after a successful save, and Cancel raises it with
 * false. Each change to an error text recomputes ValidationMessage, which shows the first nonempty
 * error in a fixed order.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Bellalio.Models;

namespace Bellalio.ViewModels
{
    public partial class ContactEditViewModel : ObservableObject
    {
        /// <summary>
        /// The argument is true after a successful save and false on cancel, so the handler can
        /// tell the two apart.
        /// </summary>
        public event EventHandler<bool>? CloseRequested;

        /// <summary>
        /// Returns whether the save succeeded and an optional error message. On failure, a null
        /// message is replaced by a generic text, and an exception thrown by the delegate is caught
        /// in SaveAsync.
        /// </summary>
        public Func<Task<(bool Success, string? Error)>>? SaveDelegate { get; set; }

        [ObservableProperty]
        private string _name = string.Empty;

        [ObservableProperty]
        private string _phone = string.Empty;

        [ObservableProperty]
        private string _selectedDdd = string.Empty;

        [ObservableProperty]
        private ObservableCollection<string> _availableDdds = new();

        [ObservableProperty]
        private string _dddError = string.Empty;

        [ObservableProperty]
        private bool _hasDddError;

        [ObservableProperty]
        private string _selectedGroupId = string.Empty;

        [ObservableProperty]
        private string _selectedListId = string.Empty;

        [ObservableProperty]
        private string _parm1 = string.Empty;

        [ObservableProperty]
        private string _parm2 = string.Empty;

        [ObservableProperty]
        private string _parm3 = string.Empty;

        [ObservableProperty]
        private string _parm4 = string.Empty;

        [ObservableProperty]
        private string _parm5 = string.Empty;

        [ObservableProperty]
        private string _parm1Label = "Parm1";

        [ObservableProperty]
        private string _parm2Label = "Parm2";

        [ObservableProperty]
        private string _parm3Label = "Parm3";

        [ObservableProperty]
        private string _parm4Label = "Parm4";

        [ObservableProperty]
        private string _parm5Label = "Parm5";

        [ObservableProperty]
        private string _notes = string.Empty;

        [ObservableProperty]
        private bool _isNew;

        [ObservableProperty]
        private string _nameError = string.Empty;

        [ObservableProperty]
        private bool _hasNameError;

        [ObservableProperty]
        private string _phoneError = string.Empty;

        [ObservableProperty]
        private bool _hasPhoneError;

        [ObservableProperty]
        private string _groupError = string.Empty;

        [ObservableProperty]
        private bool _hasGroupError;

        [ObservableProperty]
        private string _listError = string.Empty;

        [ObservableProperty]
        private bool _hasListError;

        [ObservableProperty]
        private string _validationMessage = string.Empty;

        [ObservableProperty]
        private bool _hasValidationMessage;

        [ObservableProperty]
        private ObservableCollection<ContactGroup> _availableGroups = new();

        [ObservableProperty]
        private ObservableCollection<ContactList> _availableLists = new();

        [ObservableProperty]
        private ObservableCollection<ContactList> _filteredLists = new();

        /// <summary>
        /// Rebuilds FilteredLists from the current group and list IDs, keeping the selected list
        /// only if it belongs to the filtered set.
        /// </summary>
        public void InitializeFiltering()
        {
            FilterLists(keepSelection: true);
        }

        private void FilterLists(bool keepSelection)
        {
            // Captured before FilteredLists is replaced, so the old selection can be checked
            // against the new set.
            var previousSelection = SelectedListId;
            // An empty or whitespace group ID means no filter, so every available list is shown.
            if (string.IsNullOrWhiteSpace(SelectedGroupId))
            {
                FilteredLists = new ObservableCollection<ContactList>(AvailableLists);
            }
            else
            {
                // A new collection is assigned rather than the old one mutated, so the
                // FilteredLists change notification fires.
                FilteredLists = new ObservableCollection<ContactList>(
                    AvailableLists.Where(l => l.GroupId == SelectedGroupId));
            }

            // Example: list L1 of group G1 is selected, and the group changes to G2, whose lists
            // do not include L1, so SelectedListId is cleared.
            if (keepSelection && !string.IsNullOrWhiteSpace(previousSelection))
            {
                if (FilteredLists.Any(l => l.Id == previousSelection))
                {
                    SelectedListId = previousSelection;
                }
                else
                {
                    SelectedListId = string.Empty;
                }
            }
            else if (!FilteredLists.Any(l => l.Id == SelectedListId))
            {
                // Reached when no selection is kept or none existed. A list ID missing from the
                // filtered set is cleared, and one still present stays.
                SelectedListId = string.Empty;
            }
        }

        partial void OnDddErrorChanged(string value) => RefreshValidationMessage();

        /// <summary>
        /// Changing the group can clear a list selection that no longer matches.
        /// </summary>
        partial void OnSelectedGroupIdChanged(string value) => FilterLists(keepSelection: false);

        partial void OnNameErrorChanged(string value) => RefreshValidationMessage();

        partial void OnPhoneErrorChanged(string value) => RefreshValidationMessage();

        partial void OnGroupErrorChanged(string value) => RefreshValidationMessage();

        partial void OnListErrorChanged(string value) => RefreshValidationMessage();

        /// <summary>
        /// Fires only when the whole collection is assigned, not when items are added to the
        /// existing one.
        /// </summary>
        partial void OnAvailableListsChanged(ObservableCollection<ContactList> value) => FilterLists(keepSelection: true);

        [RelayCommand]
        private async Task SaveAsync()
        {
            // Clears errors left from an earlier attempt. Every check below then runs, so several
            // field errors can be set in one pass.
            ClearErrors();

            var hasError = false;

            if (string.IsNullOrWhiteSpace(Name))
            {
                NameError = "Informe o nome.";
                HasNameError = true;
                hasError = true;
            }

            if (string.IsNullOrWhiteSpace(Phone))
            {
                PhoneError = "Informe o telefone.";
                HasPhoneError = true;
                hasError = true;
            }
            else
            {
                // Strips non-digits before counting. "98765-4321" becomes 9 digits and passes,
                // while "1234-567" gives 7 digits and fails.
                var digits = Regex.Replace(Phone, @"\D", "");
                if (digits.Length < 8 || digits.Length > 9)
                {
                    PhoneError = "Telefone deve ter entre 8 e 9 dígitos.";
                    HasPhoneError = true;
                    hasError = true;
                }
            }

            if (string.IsNullOrWhiteSpace(SelectedDdd))
            {
                DddError = "Selecione o DDD.";
                HasDddError = true;
                hasError = true;
            }

            // The delegate is not called while any local check has failed.
            if (hasError) return;

            if (SaveDelegate is null)
            {
                // A missing delegate is reported in the name slot, which ValidationMessage shows
                // first.
                NameError = "Falha ao salvar o contato.";
                HasNameError = true;
                return;
            }

            try
            {
                var (success, error) = await SaveDelegate();
                if (!success)
                {
                    // Flags were cleared before the await, so any flag set now was set during it,
                    // and that error is kept. Otherwise, the returned error or a generic text is
                    // shown in the name slot.
                    if (!HasNameError && !HasPhoneError && !HasDddError && !HasGroupError && !HasListError)
                    {
                        NameError = error ?? "Falha ao salvar o contato.";
                        HasNameError = true;
                    }

                    return;
                }
            }
            catch
            {
                // Any exception is shown as a generic failure, and the form stays open.
                NameError = "Falha ao salvar o contato.";
                HasNameError = true;
                return;
            }

            // Reached only when the delegate reports success.
            CloseRequested?.Invoke(this, true);
        }

        [RelayCommand]
        private void Cancel()
        {
            CloseRequested?.Invoke(this, false);
        }

        private void RefreshValidationMessage()
        {
            // Priority is name, phone, DDD, group, then list. If both the name and the phone are
            // empty, only the name error is shown.
            ValidationMessage = !string.IsNullOrEmpty(NameError) ? NameError :
                                !string.IsNullOrEmpty(PhoneError) ? PhoneError :
                                !string.IsNullOrEmpty(DddError) ? DddError :
                                !string.IsNullOrEmpty(GroupError) ? GroupError :
                                !string.IsNullOrEmpty(ListError) ? ListError : string.Empty;
            HasValidationMessage = ValidationMessage.Length > 0;
        }

        private void ClearErrors()
        {
            NameError = string.Empty;
            HasNameError = false;
            PhoneError = string.Empty;
            HasPhoneError = false;
            DddError = string.Empty;
            HasDddError = false;
            GroupError = string.Empty;
            HasGroupError = false;
            ListError = string.Empty;
            HasListError = false;
            // Called explicitly because the change hooks do not fire when every error was already
            // empty.
            RefreshValidationMessage();
        }
    }
}
