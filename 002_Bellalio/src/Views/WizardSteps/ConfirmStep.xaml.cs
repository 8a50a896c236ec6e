/*
 * Code-behind for the wizard's confirmation step; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace Bellalio.Views.WizardSteps;

public partial class ConfirmStep : UserControl
{
    public ConfirmStep() => InitializeComponent();
}
