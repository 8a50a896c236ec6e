/*
 * Window hosting the registration view model: it closes on the model's close request and sets a
 * true DialogResult, which also closes it, on completion.
 */
using System.Windows;
using Bellalio.ViewModels;

namespace Bellalio.Views;

public partial class SubscriptionRegistrationWindow : Window
{
    public SubscriptionRegistrationWindow(SubscriptionRegistrationViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;

        viewModel.CloseRequested += (s, _) => Close();
        viewModel.RegistrationCompleted += (s, _) =>
        {
            DialogResult = true;
        };
    }
}
