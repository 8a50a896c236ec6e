/*
 * Shows or hides a loading overlay to match the view model's IsLoading flag. The PropertyChanged
 * subscription follows both the data context and the view's load state. It moves when the data
 * context changes, is dropped on unload and is re-added on load. Each of those points also resyncs
 * the overlay directly.
 */
using System.Windows;
using System.Windows.Controls;
using Bellalio.ViewModels;

namespace Bellalio.Views
{
    public partial class EmojiPickerView : UserControl
    {
        public EmojiPickerView()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is System.ComponentModel.INotifyPropertyChanged oldVm)
                oldVm.PropertyChanged -= OnViewModelPropertyChanged;

            if (e.NewValue is System.ComponentModel.INotifyPropertyChanged newVm)
                newVm.PropertyChanged += OnViewModelPropertyChanged;

            SyncLoadingOverlay();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Reattached on load because unloading detaches it; removed first so it is never doubled.
            if (DataContext is System.ComponentModel.INotifyPropertyChanged vm)
            {
                vm.PropertyChanged -= OnViewModelPropertyChanged;
                vm.PropertyChanged += OnViewModelPropertyChanged;
            }
            SyncLoadingOverlay();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is System.ComponentModel.INotifyPropertyChanged vm)
                vm.PropertyChanged -= OnViewModelPropertyChanged;
        }

        private void OnViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A null property name means every property may have changed, so it also triggers a
            // resync; the update is posted through the dispatcher so the overlay is changed on the
            // UI thread.
            if (e.PropertyName is null or nameof(EmojiPickerViewModel.IsLoading))
                Dispatcher.BeginInvoke(SyncLoadingOverlay);
        }

        private void SyncLoadingOverlay()
        {
            if (LoadingOverlay is null) return;
            // Any data context other than an EmojiPickerViewModel with IsLoading true collapses
            // the overlay, including a null one.
            LoadingOverlay.Visibility = DataContext is EmojiPickerViewModel { IsLoading: true }
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
    }
}
