/*
 * Turns a left click on a group item into a call to the DataContext's SelectGroupCommand, which is
 * found by reflection on its name, so the card needs no particular view model type.
 */
using System.Windows;
using System.Windows.Controls;
using Bellalio.Models;

namespace Bellalio.Controls;

public partial class ContactGroupCard : UserControl
{
    public ContactGroupCard()
    {
        InitializeComponent();
    }

    private void GroupItem_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement element && element.DataContext is ContactGroup group)
        {
            var vm = DataContext;
            // If the property is absent or is not an IRelayCommand<ContactGroup>, cmd is null and
            // the click is ignored.
            var cmd = vm.GetType().GetProperty("SelectGroupCommand")?.GetValue(vm) as CommunityToolkit.Mvvm.Input.IRelayCommand<ContactGroup>;
            cmd?.Execute(group);
        }
    }
}
