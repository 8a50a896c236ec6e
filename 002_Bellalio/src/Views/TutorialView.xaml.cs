/*
 * Passes the first newly selected tutorial list item to the view model's select command.
 */
using System.Windows.Controls;
using Bellalio.ViewModels;

namespace Bellalio.Views;

public partial class TutorialView : UserControl
{
    public TutorialView()
    {
        InitializeComponent();
    }

    private void TutorialList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Events that only deselect carry no added items and are ignored.
        if (DataContext is TutorialViewModel vm && e.AddedItems.Count > 0)
            vm.SelectTutorialCommand.Execute(e.AddedItems[0]);
    }
}
