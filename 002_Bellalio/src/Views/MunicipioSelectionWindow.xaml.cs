using System.Windows;
using Bellalio.Models;
using Bellalio.ViewModels;

namespace Bellalio.Views;

/// <summary>
/// Seleção de município (cadastro, perfil e assinatura): fecha com DialogResult true ao escolher.
/// </summary>
public partial class MunicipioSelectionWindow : Window
{
    public MunicipioSelectionWindow(MunicipioSelectionViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.MunicipioSelected += (_, municipio) =>
        {
            SelectedMunicipio = municipio;
            DialogResult = true;
        };
        viewModel.CloseRequested += (_, _) => Close();
    }

    public MunicipioData? SelectedMunicipio { get; private set; }
}
