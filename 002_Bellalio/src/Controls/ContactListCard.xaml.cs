/*
 * Turns a left click on a list item into an awaited call to the DataContext's SelectListCommand,
 * which is found by reflection on its name.
 */
using System.Windows;
using System.Windows.Controls;
using Serilog;
using Bellalio.Models;

namespace Bellalio.Controls;

public partial class ContactListCard : UserControl
{
    public ContactListCard()
    {
        InitializeComponent();
    }

    private async void ListItem_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement element && element.DataContext is ContactList list)
        {
            var vm = DataContext;
            var cmd = vm.GetType().GetProperty("SelectListCommand")?.GetValue(vm) as CommunityToolkit.Mvvm.Input.IAsyncRelayCommand<ContactList>;
            if (cmd is not null)
            {
                // The handler is async void, so an exception escaping here would reach the
                // dispatcher; it is logged as a warning instead.
                try
                {
                    await cmd.ExecuteAsync(list);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Erro ao selecionar lista");
                }
            }
        }
    }
}
