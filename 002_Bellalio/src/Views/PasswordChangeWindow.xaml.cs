using System.Windows;
using Bellalio.ViewModels;

namespace Bellalio.Views;

/// <summary>
/// Troca de senha por código enviado ao e-mail; fecha com DialogResult true quando a troca termina.
/// </summary>
public partial class PasswordChangeWindow : Window
{
    public PasswordChangeWindow(PasswordChangeViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(PasswordChangeViewModel.IsSuccess) && viewModel.IsSuccess)
                DialogResult = true;
        };
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    // PasswordBox.Password cannot be bound, so each box copies its text into the view model.
    private void NewPasswordBox_PasswordChanged(object sender, RoutedEventArgs e) =>
        ((PasswordChangeViewModel)DataContext).NewPassword = NewPasswordBox.Password;

    private void ConfirmPasswordBox_PasswordChanged(object sender, RoutedEventArgs e) =>
        ((PasswordChangeViewModel)DataContext).ConfirmPassword = ConfirmPasswordBox.Password;
}
