/*
 * Starts the view model's asynchronous export of all contacts when the export button is clicked;
 * without a RecipientsViewModel DataContext nothing happens.
 */
using System.Windows;
using System.Windows.Controls;
using Bellalio.ViewModels;

namespace Bellalio.Controls;

public partial class ContactSidebar : UserControl
{
    public ContactSidebar()
    {
        InitializeComponent();
    }

    private void ExportButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not RecipientsViewModel vm) return;
        vm.ExportAllContactsCommand.ExecuteAsync(null);
    }
}
