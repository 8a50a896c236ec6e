using System.Windows;
using Bellalio.ViewModels;

namespace Bellalio.Views;

/// <summary>
/// Lista das notificações do sino (vencimento da assinatura, nova versão).
/// </summary>
public partial class NotificationsWindow : Window
{
    public NotificationsWindow(NotificationsViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
