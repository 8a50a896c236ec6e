/*
 * Forwards folder-open clicks and auto-start checkbox changes from the detail view to the bound
 * server instance view model.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Bellalio.ViewModels;

namespace Bellalio.Views;

public partial class ServerDetailView : UserControl
{
    public ServerDetailView()
    {
        InitializeComponent();
    }

    private void OpenFolder_Click(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is ServerInstanceViewModel vm)
            vm.OpenFolderCommand.Execute(null);
    }

    private async void AutoStartCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (sender is CheckBox cb && DataContext is ServerInstanceViewModel vm)
            await vm.AutoStartChangedCommand.ExecuteAsync(cb.IsChecked);
    }
}
