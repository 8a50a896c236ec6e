/*
 * Code-behind for the wizard's completion step; it only loads its markup.
 */
using System.Windows.Controls;

namespace Bellalio.Views.WizardSteps;

public partial class CompletionStep : UserControl
{
    public CompletionStep()
    {
        InitializeComponent();
    }
}
