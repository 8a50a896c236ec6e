/*
 * Maps an InterfaceState to a short Portuguese title, one per state. It gives an empty string for
 * null, a non-state value or an unlisted member, and converts one way only.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Bellalio.Models;

namespace Bellalio.Helpers;

/// <summary>
/// Converte o estado da interface para um título amigável.
/// </summary>
public class InterfaceStateToTitleConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // The pattern test rejects null and other types before the switch, so those inputs fall to
        // the empty string below.
        if (value is InterfaceState state)
        {
            // Each arm here has a matching sentence in InterfaceStateToDescriptionConverter, so a
            // state added to one needs adding to the other to keep title and text in step.
            return state switch
            {
                InterfaceState.Loading => "Carregando...",
                InterfaceState.NoInternet => "Sem conexão com a internet",
                InterfaceState.InstanceDisconnected => "Instância desconectada",
                InterfaceState.NoInstances => "Nenhuma instância cadastrada",
                InterfaceState.NoContacts => "Nenhum contato cadastrado",
                InterfaceState.NoContactsSelected => "Nenhum contato selecionado",
                InterfaceState.MessageNotFilled => "Mensagem não preenchida",
                InterfaceState.ValidationError => "Erro de validação",
                InterfaceState.SendStarted => "Envio iniciado",
                InterfaceState.SendPaused => "Envio pausado",
                InterfaceState.SendCancelled => "Envio cancelado",
                InterfaceState.SendCompleted => "Envio concluído",
                InterfaceState.SendPartiallyCompleted => "Envio parcialmente concluído",
                InterfaceState.UnexpectedError => "Erro inesperado",
                InterfaceState.SessionExpired => "Sessão expirada",
                InterfaceState.UpdateAvailable => "Atualização disponível",
                _ => string.Empty
            };
        }

        return string.Empty;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
