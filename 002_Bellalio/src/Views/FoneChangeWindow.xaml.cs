/*
 * Dialog code-behind for a two-step phone change, held in the given view model. On load it first
 * awaits the view model's load command, then focuses the new-number field. Focus jumps to the code
 * field at step 2, and success closes the dialog with a true result. Both cancel and closing reset
 * the view model to step 1.
 */
using System.Windows.Input;
using Bellalio.ViewModels;

namespace Bellalio.Views
{
    public partial class FoneChangeWindow
    {
        private readonly FoneChangeViewModel _vm;

        public FoneChangeWindow(FoneChangeViewModel viewModel)
        {
            InitializeComponent();
            _vm = viewModel;
            DataContext = _vm;

            Loaded += OnLoaded;
            Closed += OnClosed;
        }

        private void OnClosed(object sender, System.EventArgs e)
        {
            _vm.BackToStep1Command.Execute(null);
        }

        private async void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Subscribing before the load means that step or success changes raised while it runs
            // are already handled.
            _vm.PropertyChanged += OnPropertyChanged;
            await _vm.LoadCommand.ExecuteAsync(null);
            NewFoneField.Focus();
            Keyboard.Focus(NewFoneField);
        }

        private void OnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(FoneChangeViewModel.Step) && _vm.Step == 2)
            {
                Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Input,
                    new System.Action(() => { CodeField.Focus(); Keyboard.Focus(CodeField); }));
            }

            if (e.PropertyName == nameof(FoneChangeViewModel.IsSuccess) && _vm.IsSuccess)
            {
                DialogResult = true;
            }
        }

        private void Cancel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            _vm.BackToStep1Command.Execute(null);
            DialogResult = false;
        }
    }
}
