namespace Bellalio.Views
{
    using System.Windows.Controls;

    /// <summary>
    /// Lógica de interacción para HomeView.xaml
    /// </summary>
    public partial class HomeView : UserControl
    {
        /// <summary>
        /// No logic here beyond loading the XAML markup for this view.
        /// </summary>
        public HomeView()
        {
            InitializeComponent();
        }
    }
}
