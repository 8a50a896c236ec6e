using System.Windows;
using System.Windows.Input;
using Bellalio.ViewModels;

namespace Bellalio.Views;

/// <summary>
/// Janela modal de validação por código: o usuário informa o código
/// (podendo solicitar o reenvio) e o confirma. A janela só retorna
/// sucesso se a validação for concluída.
/// </summary>
public partial class CodeValidationWindow : Window
{
    public CodeValidationWindow(CodeValidationViewModel viewModel)
    {
        InitializeComponent();
        _vm = viewModel;
        DataContext = _vm;
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Move o foco explicitamente para o campo de código.
        CodeField.Focus();
        Keyboard.Focus(CodeField);
    }

    private readonly CodeValidationViewModel _vm;

    private async void Confirm_Click(object sender, RoutedEventArgs e)
    {
        // DialogResult is set only after validation succeeds. A failed confirm leaves the dialog
        // open for another try.
        await _vm.ConfirmCommand.ExecuteAsync(null);
        if (_vm.IsValidated)
        {
            DialogResult = true;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes the modal and returns false to the caller.
        DialogResult = false;
    }

    private async void Resend_Click(object sender, RoutedEventArgs e)
    {
        await _vm.ResendCodeCommand.ExecuteAsync(null);
    }
}
