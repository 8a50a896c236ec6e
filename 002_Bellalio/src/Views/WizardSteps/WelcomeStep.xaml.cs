/*
 * Code-behind for the wizard's welcome step; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace Bellalio.Views.WizardSteps;

public partial class WelcomeStep : UserControl
{
    public WelcomeStep() => InitializeComponent();
}
