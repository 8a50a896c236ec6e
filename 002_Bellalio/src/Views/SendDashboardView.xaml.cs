using Bellalio.ViewModels;
using System.Windows;

namespace Bellalio.Views;

public partial class SendDashboardView : System.Windows.Controls.UserControl
{
    public SendDashboardView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Reloads campaigns every time the view is loaded. Nothing happens if DataContext is some
        // other type.
        if (DataContext is SendDashboardViewModel vm)
        {
            await vm.LoadCampanhasCommand.ExecuteAsync(null);
        }
    }
}
