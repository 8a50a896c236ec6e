/*
 * Card code-behind that turns clicks on the card, or on its configure button, into selecting this
 * server through the window's main view model. Clicks coming from a button inside the card are
 * left to that button.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Bellalio.ViewModels;

namespace Bellalio.Views;

public partial class ServerCardView : UserControl
{
    public ServerCardView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The check covers the clicked element itself and any button ancestor, such as a button's
    /// inner text or border.
    /// </summary>
    private void Card_Click(object sender, MouseButtonEventArgs e)
    {
        // Impede que clique em botões / ComboBox dispare a navegação
        if (e.OriginalSource is System.Windows.Controls.Primitives.ButtonBase ||
            FindParent<System.Windows.Controls.Primitives.ButtonBase>((System.Windows.DependencyObject)e.OriginalSource) is not null)
            return;

        NavigateToDetail();
    }

    private void Configure_Click(object sender, RoutedEventArgs e)
    {
        NavigateToDetail();
    }

    private void NavigateToDetail()
    {
        if (DataContext is ServerInstanceViewModel instance)
        {
            // The main view model is found through the hosting window's data context; if either is
            // missing, nothing happens.
            var mainVm = FindParent<Window>(this)?.DataContext as MainViewModel;
            mainVm?.SelectServerCommand.Execute(instance);
        }
    }

    /// <summary>
    /// The search starts at the child's parent, so the child itself is never returned; it returns
    /// null when no ancestor of type T exists.
    /// </summary>
    private static T? FindParent<T>(System.Windows.DependencyObject child) where T : System.Windows.DependencyObject
    {
        var parent = System.Windows.Media.VisualTreeHelper.GetParent(child);
        while (parent is not null && parent is not T)
            parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
        return parent as T;
    }
}
