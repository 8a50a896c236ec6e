/*
 * Code-behind for a user control that only loads its XAML.
 */
using System.Windows.Controls;

namespace Bellalio.Views;

public partial class ConnectionsView : UserControl
{
    public ConnectionsView()
    {
        InitializeComponent();
    }
}
