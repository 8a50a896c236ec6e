/*
 * A picker over the given plans that preselects the first one. Confirm stores the chosen plan in
 * SelectedPlan and closes with DialogResult true. Cancel closes with false, leaving SelectedPlan
 * null.
 */
using Bellalio.Models;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Bellalio.Views;

public partial class PlanSelectionWindow : Window
{
    public PlanData? SelectedPlan { get; private set; }

    public PlanSelectionWindow(IReadOnlyList<PlanData> plans)
    {
        InitializeComponent();
        PlansList.ItemsSource = plans;
        if (plans.Count > 0) PlansList.SelectedIndex = 0;
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        if (PlansList.SelectedItem is not PlanData selected)
        {
            MessageBox.Show("Selecione um plano.", "Atenção", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        SelectedPlan = selected;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
