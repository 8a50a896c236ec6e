/*
 * Dialog code-behind for a two-step email change held in the given view model. It focuses the
 * new-address field on load and moves focus to the code field when the view model reaches step 2.
 * It closes with a true result once the view model reports success. Cancel and closing both send
 * the view model back to step 1, so a cancel runs that reset twice, once directly and once from
 * Closed.
 */
using System.Windows.Input;
using Bellalio.ViewModels;

namespace Bellalio.Views
{
    public partial class EmailChangeWindow
    {
        private readonly EmailChangeViewModel _vm;

        public EmailChangeWindow(EmailChangeViewModel viewModel)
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

        private void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            _vm.PropertyChanged += OnPropertyChanged;
            NewEmailField.Focus();
            Keyboard.Focus(NewEmailField);
        }

        private void OnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(EmailChangeViewModel.Step) && _vm.Step == 2)
            {
                // Queued at Input priority so the focus move runs after the current property
                // change has been handled.
                Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Input,
                    new System.Action(() => { CodeField.Focus(); Keyboard.Focus(CodeField); }));
            }

            if (e.PropertyName == nameof(EmailChangeViewModel.IsSuccess) && _vm.IsSuccess)
            {
                // Setting DialogResult closes the dialog.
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
