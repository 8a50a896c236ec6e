/*
 * Edits a group name and hands the actual save to an owner-supplied SaveDelegate. SaveAsync
 * validates the name, awaits the delegate and raises CloseRequested with true only on reported
 * success. Cancel raises it with false. Failures stay in NameError and HasNameError, which are
 * reset at the start of every save.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;

namespace Bellalio.ViewModels
{
    public partial class GroupEditViewModel : ObservableObject
    {
        [ObservableProperty]
        private string _name = string.Empty;

        [ObservableProperty]
        private bool _isNew;

        [ObservableProperty]
        private string _nameError = string.Empty;

        [ObservableProperty]
        private bool _hasNameError;

        public event EventHandler<bool>? CloseRequested;

        /// <summary>
        /// The delegate returns a success flag and an optional message. A null message falls back
        /// to the generic failure text.
        /// </summary>
        public Func<Task<(bool Success, string? Error)>>? SaveDelegate { get; set; }

        [RelayCommand]
        private async Task SaveAsync()
        {
            ClearErrors();

            if (string.IsNullOrWhiteSpace(Name))
            {
                NameError = "Informe o nome do grupo.";
                HasNameError = true;
                return;
            }

            // A missing delegate is reported as a save failure rather than thrown.
            if (SaveDelegate == null)
            {
                NameError = "Falha ao salvar o grupo.";
                HasNameError = true;
                return;
            }

            try
            {
                var (success, error) = await SaveDelegate();
                if (!success)
                {
                    NameError = error ?? "Falha ao salvar o grupo.";
                    HasNameError = true;
                    return;
                }
            }
            catch
            {
                NameError = "Falha ao salvar o grupo.";
                HasNameError = true;
                return;
            }

            // This line is reached only when the name is filled and the delegate reported success.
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
        }
    }
}
