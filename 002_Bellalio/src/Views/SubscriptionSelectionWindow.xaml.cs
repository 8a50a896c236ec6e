/*
 * Modal dialog listing the given subscriptions; confirming requires a selection, whose
 * AssinaturaId is exposed through SelectedSubscriptionId along with a true dialog result.
 */
using System.Collections.Generic;
using System.Windows;
using Bellalio.ViewModels;
using Bellalio.Models;

namespace Bellalio.Views;

public partial class SubscriptionSelectionWindow : Window
{
    public SubscriptionSelectionWindow(IReadOnlyList<SubscriptionAccessData> subscriptions)
    {
        InitializeComponent();
        SubscriptionsList.ItemsSource = subscriptions;
    }

    public int? SelectedSubscriptionId { get; private set; }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        // Without a selection a warning is shown and the dialog stays open.
        if (SubscriptionsList.SelectedItem is not SubscriptionAccessData selected)
        {
            MessageBox.Show("Selecione uma assinatura.", "Atenção", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        SelectedSubscriptionId = selected.AssinaturaId;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // On cancel, SelectedSubscriptionId stays null.
        DialogResult = false;
    }
}
