namespace Bellalio.Views
{
    using System.Windows.Controls;

    /// <summary>
    /// Lógica de interacción para ListEditView.xaml
    /// </summary>
    public partial class ListEditView : UserControl
    {
        /// <summary>
        /// No logic here beyond loading the XAML markup for this view.
        /// </summary>
        public ListEditView()
        {
            InitializeComponent();
        }
    }
}
