/*
 * Turns an InterfaceState into a fixed Portuguese guidance sentence, one per state, and returns an
 * empty string for anything else; conversion runs one way only. It covers the same states that
 * InterfaceStateToTitleConverter maps to short titles.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Bellalio.Models;

namespace Bellalio.Helpers;

/// <summary>
/// Converte o estado da interface para uma descrição amigável.
/// </summary>
public class InterfaceStateToDescriptionConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Non-state input, including null, skips the switch and yields an empty string rather than
        // null, so a bound text property always receives a string.
        if (value is InterfaceState state)
        {
            // A value outside the listed members, such as an integer cast to InterfaceState, lands
            // on the discard arm and also returns an empty string. A new enum member needs an arm
            // here, or it shows no text.
            return state switch
            {
                InterfaceState.Loading => "Aguarde enquanto a aplicação é carregada.",
                InterfaceState.NoInternet => "Verifique sua conexão com a internet e tente novamente.",
                InterfaceState.InstanceDisconnected => "A instância selecionada está desconectada. Reconecte para continuar.",
                InterfaceState.NoInstances => "Crie uma nova instância para começar a utilizar o sistema.",
                InterfaceState.NoContacts => "Importe contatos de um arquivo CSV ou adicione manualmente.",
                InterfaceState.NoContactsSelected => "Selecione ao menos um contato na lista de destinatários.",
                InterfaceState.MessageNotFilled => "Escreva uma mensagem antes de iniciar o envio.",
                InterfaceState.ValidationError => "Corrija os campos destacados e tente novamente.",
                InterfaceState.SendStarted => "O envio está em andamento. Acompanhe o progresso na seção Monitoramento.",
                InterfaceState.SendPaused => "O envio foi pausado. Clique em Continuar para retomar.",
                InterfaceState.SendCancelled => "O envio foi cancelado pelo usuário.",
                InterfaceState.SendCompleted => "Todos os envios foram concluídos com sucesso.",
                InterfaceState.SendPartiallyCompleted => "Alguns envios não foram concluídos. Verifique o relatório para mais detalhes.",
                InterfaceState.UnexpectedError => "Ocorreu um erro inesperado. Tente novamente ou contate o suporte.",
                InterfaceState.SessionExpired => "Sua sessão expirou. Faça login novamente para continuar.",
                InterfaceState.UpdateAvailable => "Uma nova versão do sistema está disponível.",
                _ => string.Empty
            };
        }

        return string.Empty;
    }

    /// <summary>
    /// A sentence cannot be mapped back to a state, so reverse binding throws.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
