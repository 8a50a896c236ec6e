/*
 * Chooses the stronger status brush for the first bound InterfaceState. It groups the states
 * exactly as InterfaceStateToBackgroundConverter does, but uses border and text keys such as
 * InfoBrush, ErrorBrush and TextHintBrush. Each brush is looked up through
 * ThemeResourceHelper.FindBrush with a hex string beside the key. Only values[0] is read, and
 * conversion back throws NotSupportedException.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Bellalio.Models;

namespace Bellalio.Helpers;

/// <summary>
/// Converte o estado da interface para uma cor de borda/status.
/// </summary>
public class InterfaceStateToColorConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // An empty array, a null first value or a value of another type all take the InfoBrush
        // entry, the same as Loading.
        if (values.Length < 1 || values[0] is not InterfaceState state)
            return ThemeResourceHelper.FindBrush("InfoBrush", "#3A7DC9");

        // The four empty or incomplete-input states (NoInstances, NoContacts, NoContactsSelected,
        // MessageNotFilled) share TextHintBrush. Unlisted values reach the discard arm and get
        // InfoBrush.
        return state switch
        {
            InterfaceState.Loading => ThemeResourceHelper.FindBrush("InfoBrush", "#3A7DC9"),
            InterfaceState.NoInternet => ThemeResourceHelper.FindBrush("ErrorBrush", "#C0324E"),
            InterfaceState.InstanceDisconnected => ThemeResourceHelper.FindBrush("WarningBrush", "#C6950A"),
            InterfaceState.NoInstances => ThemeResourceHelper.FindBrush("TextHintBrush", "#858BA0"),
            InterfaceState.NoContacts => ThemeResourceHelper.FindBrush("TextHintBrush", "#858BA0"),
            InterfaceState.NoContactsSelected => ThemeResourceHelper.FindBrush("TextHintBrush", "#858BA0"),
            InterfaceState.MessageNotFilled => ThemeResourceHelper.FindBrush("TextHintBrush", "#858BA0"),
            InterfaceState.ValidationError => ThemeResourceHelper.FindBrush("ErrorBrush", "#C0324E"),
            InterfaceState.SendStarted => ThemeResourceHelper.FindBrush("InfoBrush", "#3A7DC9"),
            InterfaceState.SendPaused => ThemeResourceHelper.FindBrush("PausedBrush", "#C6950A"),
            InterfaceState.SendCancelled => ThemeResourceHelper.FindBrush("WarningBrush", "#C6950A"),
            InterfaceState.SendCompleted => ThemeResourceHelper.FindBrush("SuccessBrush", "#198754"),
            InterfaceState.SendPartiallyCompleted => ThemeResourceHelper.FindBrush("WarningBrush", "#C6950A"),
            InterfaceState.UnexpectedError => ThemeResourceHelper.FindBrush("ErrorBrush", "#C0324E"),
            InterfaceState.SessionExpired => ThemeResourceHelper.FindBrush("WarningBrush", "#C6950A"),
            InterfaceState.UpdateAvailable => ThemeResourceHelper.FindBrush("InfoBrush", "#3A7DC9"),
            _ => ThemeResourceHelper.FindBrush("InfoBrush", "#3A7DC9")
        };
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
