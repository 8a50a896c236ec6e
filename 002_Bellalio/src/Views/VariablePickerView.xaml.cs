/*
 * Code-behind for the variable picker control; it only loads its markup.
 */
using System.Windows.Controls;

namespace Bellalio.Views;

public partial class VariablePickerView : UserControl
{
    public VariablePickerView()
    {
        InitializeComponent();
    }
}
