namespace Bellalio.Views
{
    using System.Windows.Controls;

    /// <summary>
    /// Lógica de interacción para InstallWizardView.xaml
    /// </summary>
    public partial class InstallWizardView : UserControl
    {
        /// <summary>
        /// No logic here beyond loading the XAML markup for this view.
        /// </summary>
        public InstallWizardView()
        {
            InitializeComponent();
        }
    }
}
