/*
 * Backs a dialog for creating or editing a contact list. The view binds Name, SelectedGroupId and
 * AvailableGroups, and the Save and Cancel commands end the dialog by raising CloseRequested.
 * Saving first checks both fields, then calls SaveDelegate, which the owner must set beforehand. A
 * failed save, an exception or a missing delegate is shown through the name error and keeps the
 * dialog open.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Bellalio.Models;

namespace Bellalio.ViewModels
{
    public partial class ListEditViewModel : ObservableObject
    {
        /// <summary>
        /// The bool tells the listener whether the list was saved: true after a successful save,
        /// false on cancel.
        /// </summary>
        public event EventHandler<bool>? CloseRequested;
        /// <summary>
        /// Does the actual persistence and returns a success flag plus an optional message to
        /// display.
        /// </summary>
        public Func<Task<(bool success, string? error)>>? SaveDelegate { get; set; }

        [ObservableProperty] private string _name = string.Empty;
        [ObservableProperty] private string _selectedGroupId = string.Empty;
        [ObservableProperty] private bool _isNew;
        [ObservableProperty] private string _nameError = string.Empty;
        [ObservableProperty] private bool _hasNameError;
        [ObservableProperty] private string _groupError = string.Empty;
        [ObservableProperty] private bool _hasGroupError;
        [ObservableProperty] private ObservableCollection<ContactGroup> _availableGroups = new();

        [RelayCommand]
        private async Task SaveAsync()
        {
            // Messages from the previous attempt are reset first, so a corrected field stops
            // showing its error.
            ClearErrors();

            // Both fields are checked before returning, so a form missing both shows both messages
            // at once.
            bool hasValidationError = false;

            if (string.IsNullOrWhiteSpace(SelectedGroupId))
            {
                GroupError = "Selecione um grupo.";
                HasGroupError = true;
                hasValidationError = true;
            }

            if (string.IsNullOrWhiteSpace(Name))
            {
                NameError = "Informe o nome da lista.";
                HasNameError = true;
                hasValidationError = true;
            }

            if (hasValidationError)
                return;

            if (SaveDelegate is null)
            {
                NameError = "Falha ao salvar a lista.";
                HasNameError = true;
                return;
            }

            try
            {
                var (success, error) = await SaveDelegate();
                if (!success)
                {
                    // Validation passed after ClearErrors, so both flags are false here. A null
                    // error falls back to the generic message.
                    if (!HasNameError && !HasGroupError)
                    {
                        NameError = error ?? "Falha ao salvar a lista.";
                        HasNameError = true;
                        return;
                    }

                    if (!string.IsNullOrWhiteSpace(error) && !HasNameError && !HasGroupError)
                    {
                        NameError = error;
                        HasNameError = true;
                    }
                    return;
                }
            }
            catch
            {
                // An exception from the delegate is replaced by the generic message instead of
                // propagating.
                NameError = "Falha ao salvar a lista.";
                HasNameError = true;
                return;
            }

            // Reached only when the delegate reported success.
            CloseRequested?.Invoke(this, true);
        }

        [RelayCommand]
        private void Cancel()
        {
            CloseRequested?.Invoke(this, false);
        }

        private void ClearErrors()
        {
            NameError = string.Empty;
            HasNameError = false;
            GroupError = string.Empty;
            HasGroupError = false;
        }
    }
}
