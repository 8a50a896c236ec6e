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
        // Loads the filters and figures the first time the view is loaded; the view's refresh
        // button reloads the figures. Nothing happens if DataContext is some other type.
        if (DataContext is SendDashboardViewModel vm)
        {
            await vm.InitializeCommand.ExecuteAsync(null);
        }
    }
}
