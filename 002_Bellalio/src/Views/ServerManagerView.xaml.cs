/*
 * Code-behind for the server manager control; it only loads its markup.
 */
using System.Windows.Controls;

namespace Bellalio.Views;

public partial class ServerManagerView : UserControl
{
    public ServerManagerView()
    {
        InitializeComponent();
    }
}
