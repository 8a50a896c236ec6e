/*
 * Code-behind for the subscription control; it only loads its markup.
 */
using System.Windows.Controls;

namespace Bellalio.Views;

public partial class SubscriptionView : UserControl
{
    public SubscriptionView()
    {
        InitializeComponent();
    }
}
