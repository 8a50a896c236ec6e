/*
 * When loaded with a RecipientsViewModel, the view clears the group and list selection and reloads
 * contacts on every load.
 */
using Bellalio.ViewModels;
using System.Windows;

namespace Bellalio.Views;

public partial class RecipientsView : System.Windows.Controls.UserControl
{
    public RecipientsView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is RecipientsViewModel vm)
        {
            vm.SelectedGroup = null;
            vm.SelectedList = null;
            await vm.LoadContactsCommand.ExecuteAsync(null);
        }
    }
}
