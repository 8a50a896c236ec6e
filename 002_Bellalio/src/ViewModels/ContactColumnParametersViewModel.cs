/*
 * Holds five editable text parameters for binding, each starting as its own label, and lets the
 * host close the dialog through one event whose flag tells Apply from Cancel.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Bellalio.ViewModels
{
    public partial class ContactColumnParametersViewModel : ObservableObject
    {
        [ObservableProperty]
        private string _parm1 = "Parm1";

        [ObservableProperty]
        private string _parm2 = "Parm2";

        [ObservableProperty]
        private string _parm3 = "Parm3";

        [ObservableProperty]
        private string _parm4 = "Parm4";

        [ObservableProperty]
        private string _parm5 = "Parm5";

        /// <summary>
        /// Carries true for Apply and false for Cancel; nothing happens when no handler is
        /// attached.
        /// </summary>
        public event EventHandler<bool>? CloseRequested;

        [RelayCommand]
        private void Apply()
        {
            CloseRequested?.Invoke(this, true);
        }

        [RelayCommand]
        private void Cancel()
        {
            CloseRequested?.Invoke(this, false);
        }
    }
}
