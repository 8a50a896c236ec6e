/*
 * Code-behind that asks the bound settings view model to load its data once the control is loaded.
 */
using System.Windows;
using System.Windows.Controls;
using Bellalio.ViewModels;

namespace Bellalio.Views;

public partial class SendSettingsView : UserControl
{
    public SendSettingsView()
    {
        InitializeComponent();
        // Loaded fires again whenever the control re-enters the visual tree, so the load runs each
        // time.
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is SendSettingsViewModel viewModel)
        {
            await viewModel.LoadDataCommand.ExecuteAsync(null);
        }
    }
}
