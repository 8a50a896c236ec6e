using CommunityToolkit.Mvvm.ComponentModel;

namespace Bellalio.ViewModels;

/// <summary>
/// Tela "Instâncias" (seção Connections). A lista de instâncias, o carregamento e os comandos
/// (SelectServer, NavigateToInstall, RetryLoad) ficam no MainViewModel, que a recarrega ao entrar
/// na seção; a ConnectionsView os lê do DataContext da janela.
/// </summary>
public partial class ConnectionsViewModel : ObservableObject
{
}
