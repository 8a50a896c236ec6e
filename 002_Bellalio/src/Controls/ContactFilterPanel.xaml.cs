/*
 * Builds a field-picker context menu each time the filter button is clicked and passes the chosen
 * field name to the RecipientsViewModel's SetFilterFieldCommand. The view model's FilterField
 * decides which item is checked, so the menu shows the filter field in effect when it opens.
 */
using System.Windows;
using System.Windows.Controls;
using Bellalio.ViewModels;

namespace Bellalio.Controls;

public partial class ContactFilterPanel : UserControl
{
    public ContactFilterPanel()
    {
        InitializeComponent();
    }

    private void FilterFieldButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not RecipientsViewModel vm) return;

        var button = (Button)sender;
        var contextMenu = new ContextMenu();

        string[] fields = { "Todos", "Nome", "Fone", "Parm1", "Parm2", "Parm3", "Parm4", "Parm5" };
        foreach (var field in fields)
        {
            var menuItem = new MenuItem { Header = field };
            // Each foreach iteration gets its own copy of field, so each item passes its own name
            // rather than the last one.
            menuItem.Click += (_, _) =>
            {
                vm.SetFilterFieldCommand.Execute(field);
            };
            if (vm.FilterField == field)
                menuItem.IsChecked = true;
            contextMenu.Items.Add(menuItem);
        }

        contextMenu.PlacementTarget = button;
        contextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        contextMenu.IsOpen = true;
    }
}
