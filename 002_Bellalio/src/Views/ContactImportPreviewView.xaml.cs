/*
 * Builds the preview grid's columns in code from the view model's column descriptions. When the
 * data context changes, the PropertyChanged subscription moves from the old view model to the new
 * one and the grid is rebuilt at once. After that, the grid is rebuilt whenever that view model
 * reports that its Columns property changed.
 */
using Bellalio.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Bellalio.Views
{
    public partial class ContactImportPreviewView : UserControl
    {
        public ContactImportPreviewView()
        {
            InitializeComponent();
            this.DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is ContactImportPreviewViewModel oldVm)
                oldVm.PropertyChanged -= OnViewModelPropertyChanged;

            if (e.NewValue is ContactImportPreviewViewModel newVm)
            {
                newVm.PropertyChanged += OnViewModelPropertyChanged;
                BuildColumns(newVm);
            }
        }

        private void OnViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ContactImportPreviewViewModel.Columns)
                && sender is ContactImportPreviewViewModel vm)
            {
                BuildColumns(vm);
            }
        }

        private void BuildColumns(ContactImportPreviewViewModel vm)
        {
            // Clearing first keeps a rebuild from appending duplicates after the earlier columns.
            PreviewDataGrid.Columns.Clear();

            foreach (var col in vm.Columns)
            {
                // Each binding path is resolved against the row item. Star columns share the
                // leftover width, while the others take the fixed width in device-independent
                // units.
                var gridCol = new DataGridTextColumn
                {
                    Header   = col.Header,
                    Binding  = new Binding(col.BindingPath),
                    MinWidth = col.MinWidth
                };

                if (col.IsStar)
                    gridCol.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
                else
                    gridCol.Width = new DataGridLength(col.Width);

                PreviewDataGrid.Columns.Add(gridCol);
            }
        }
    }
}
