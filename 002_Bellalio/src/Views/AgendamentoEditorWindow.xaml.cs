/*
 * Shows the appointment editor as a dialog. When the view model raises RequestClose, the window
 * sets DialogResult to the saved flag and closes.
 */
using System.Windows;
using Bellalio.ViewModels;

namespace Bellalio.Views;

public partial class AgendamentoEditorWindow : Window
{
    private readonly AgendamentoEditorViewModel _viewModel;

    public AgendamentoEditorWindow(AgendamentoEditorViewModel viewModel)
    {
        InitializeComponent();

        _viewModel = viewModel;
        _viewModel.RequestClose += OnRequestClose;
        DataContext = _viewModel;

        // Unsubscribing on close drops the view model's reference back to this window.
        Closed += (_, _) => _viewModel.RequestClose -= OnRequestClose;
    }

    private void OnRequestClose(object? sender, bool saved)
    {
        DialogResult = saved;
        Close();
    }
}
