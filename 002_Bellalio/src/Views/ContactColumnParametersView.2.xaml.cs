/*
 * Hosts the parameter dialog: the constructor creates its view model as DataContext and closes the
 * window on any CloseRequested, and Escape is routed to the view model's Cancel command.
 */
using System.Windows;
using System.Windows.Input;
using Bellalio.ViewModels;

namespace Bellalio.Views
{
    /// <summary>
    /// Interaction logic for ContactColumnParametersView.xaml
    /// </summary>
    public partial class ContactColumnParametersView : Window
    {
        ContactColumnParametersViewModel? _viewModel;

        public ContactColumnParametersView()
        {
            InitializeComponent();

            _viewModel = new ContactColumnParametersViewModel();
            // The handler ignores the Apply/Cancel flag, so either command simply closes the
            // window.
            _viewModel.CloseRequested += (_, _) => this.Close();
            DataContext = _viewModel;
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape && _viewModel?.CancelCommand.CanExecute(null) == true)
            {
                // Marking the key handled stops the Escape press from tunnelling on to the focused
                // control.
                e.Handled = true;
                _viewModel.CancelCommand.Execute(null);
            }
        }
    }
}
