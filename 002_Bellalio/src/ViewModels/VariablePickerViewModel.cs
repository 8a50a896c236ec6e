using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Bellalio.ViewModels;

/// <summary>
/// ViewModel return the variavel or parm
/// </summary>
public partial class VariablePickerViewModel : ObservableObject
{
    /// <summary>
    /// available variables
    /// </summary>
    public ObservableCollection<VariableOption> Variables { get; } = new();

    /// <summary>
    /// Raised when a variable is selected so the caller can insert it.
    /// </summary>
    public event EventHandler<string>? VariableSelected;

    /// <summary>
    /// Creates a new <see cref="VariablePickerViewModel"/>.
    /// </summary>
    /// <param name="parm1Label">Parm1 Text</param>
    /// <param name="parm2Label">Parm2 Text</param>
    /// <param name="parm3Label">Parm3 Text</param>
    /// <param name="parm4Label">Parm4 Text</param>
    /// <param name="parm5Label">Parm5 Text</param>
    public VariablePickerViewModel(string? parm1Label = null, string? parm2Label = null, string? parm3Label = null, string? parm4Label = null, string? parm5Label = null)
    {
        // Variable holds the bare name without {{ }}, matching the placeholders Nome Contato and
        // Fone.
        Variables.Add(new VariableOption { Label = "Nome Contato", Variable = "Nome Contato" });
        Variables.Add(new VariableOption { Label = "Fone", Variable = "Fone" });
        // A null or blank label falls back to "Parm1". Only the display Label changes; the
        // inserted Variable is always "Parm1".
        Variables.Add(new VariableOption { Label = string.IsNullOrWhiteSpace(parm1Label) ? "Parm1" : parm1Label, Variable = "Parm1" });
        Variables.Add(new VariableOption { Label = string.IsNullOrWhiteSpace(parm2Label) ? "Parm2" : parm2Label, Variable = "Parm2" });
        Variables.Add(new VariableOption { Label = string.IsNullOrWhiteSpace(parm3Label) ? "Parm3" : parm3Label, Variable = "Parm3" });
        Variables.Add(new VariableOption { Label = string.IsNullOrWhiteSpace(parm4Label) ? "Parm4" : parm4Label, Variable = "Parm4" });
        Variables.Add(new VariableOption { Label = string.IsNullOrWhiteSpace(parm5Label) ? "Parm5" : parm5Label, Variable = "Parm5" });
    }

    /// <summary>
    /// Handles selecting a variable from the dropdown.
    /// </summary>
    /// <param name="variable">Variável retornada</param>
    [RelayCommand]
    private void SelectVariable(string variable)
    {
        // A blank value raises no event. If there are no subscribers, nothing happens.
        if (!string.IsNullOrWhiteSpace(variable))
        {
            VariableSelected?.Invoke(this, variable);
        }
    }

    /// <summary>
    /// Represents a selectable variable in the picker.
    /// </summary>
    public sealed class VariableOption
    {
        /// <summary>
        /// Texto exibido
        /// </summary>
        public string Label { get; init; } = string.Empty;

        /// <summary>
        /// Variável que vai ser inserida
        /// </summary>
        public string Variable { get; init; } = string.Empty;
    }
}
