namespace Bellalio.Views
{
    using System.Windows.Controls;

    /// <summary>
    /// Lógica de interacción para GroupEditView.xaml
    /// </summary>
    public partial class GroupEditView : UserControl
    {
        /// <summary>
        /// No logic here beyond loading the XAML markup for this view.
        /// </summary>
        public GroupEditView()
        {
            InitializeComponent();
        }
    }
}
