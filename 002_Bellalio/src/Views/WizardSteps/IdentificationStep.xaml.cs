using System.Windows;
using System.Windows.Controls;

namespace Bellalio.Views.WizardSteps;

public partial class IdentificationStep : UserControl
{
    public IdentificationStep()
    {
        InitializeComponent();
        // Focus waits for Loaded because the field cannot take focus before it joins the visual
        // tree.
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Foco no campo Nome do Servidor ao exibir o step
        ServerNameField?.Focus();
    }
}
