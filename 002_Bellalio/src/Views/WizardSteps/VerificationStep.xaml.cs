/*
 * Starts the install wizard's verification when this step loads, delegating the work to the view
 * model and logging rather than failing on a wrong DataContext or a thrown error.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Serilog;

namespace Bellalio.Views.WizardSteps;

public partial class VerificationStep : UserControl
{
    public VerificationStep() => InitializeComponent();

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ViewModels.InstallWizardViewModel vm)
        {
            Log.Warning("SCRN | DataContext não é InstallWizardViewModel; verificação não executada");
            return;
        }

        try
        {
            // As an async void handler, any escaping exception would reach the dispatcher, so it
            // is caught and logged here.
            await vm.RunVerificationAsync();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "SCRN | Falha não tratada ao executar verificação inicial do assistente");
        }
    }
}
