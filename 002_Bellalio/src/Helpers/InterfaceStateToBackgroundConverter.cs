/*
 * Picks a soft background brush for the first bound value when it is an InterfaceState. Each brush
 * is resolved through ThemeResourceHelper.FindBrush by a theme key, with a hex string passed
 * alongside it. Several states share a key, and missing or non-state input gets the same brush as
 * Loading. Only values[0] is read, so further bindings in the MultiBinding do not change the
 * result, and conversion back is not supported.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Bellalio.Models;

namespace Bellalio.Helpers;

/// <summary>
/// Converte o estado da interface para uma cor de fundo suave.
/// </summary>
public class InterfaceStateToBackgroundConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // The length check guards values[0] against an empty array. A null or unset first value
        // also fails the type test and gets the StatusInfoSoftBrush entry.
        if (values.Length < 1 || values[0] is not InterfaceState state)
            return ThemeResourceHelper.FindBrush("StatusInfoSoftBrush", "#EBF2FA");

        // A value without an arm, for instance an integer cast outside the enum's members, reaches
        // the discard arm and gets StatusInfoSoftBrush.
        return state switch
        {
            InterfaceState.Loading => ThemeResourceHelper.FindBrush("StatusInfoSoftBrush", "#EBF2FA"),
            InterfaceState.NoInternet => ThemeResourceHelper.FindBrush("StatusErrorSoftBrush", "#FCEAED"),
            InterfaceState.InstanceDisconnected => ThemeResourceHelper.FindBrush("StatusWarningSoftBrush", "#FDF6E3"),
            InterfaceState.NoInstances => ThemeResourceHelper.FindBrush("HoverOverlayBrush", "#124549B8"),
            InterfaceState.NoContacts => ThemeResourceHelper.FindBrush("HoverOverlayBrush", "#124549B8"),
            InterfaceState.NoContactsSelected => ThemeResourceHelper.FindBrush("HoverOverlayBrush", "#124549B8"),
            InterfaceState.MessageNotFilled => ThemeResourceHelper.FindBrush("HoverOverlayBrush", "#124549B8"),
            InterfaceState.ValidationError => ThemeResourceHelper.FindBrush("StatusErrorSoftBrush", "#FCEAED"),
            InterfaceState.SendStarted => ThemeResourceHelper.FindBrush("StatusInfoSoftBrush", "#EBF2FA"),
            InterfaceState.SendPaused => ThemeResourceHelper.FindBrush("PausedLightBrush", "#FDF6E3"),
            InterfaceState.SendCancelled => ThemeResourceHelper.FindBrush("StatusWarningSoftBrush", "#FDF6E3"),
            InterfaceState.SendCompleted => ThemeResourceHelper.FindBrush("StatusSuccessSoftBrush", "#E8F6EE"),
            InterfaceState.SendPartiallyCompleted => ThemeResourceHelper.FindBrush("StatusWarningSoftBrush", "#FDF6E3"),
            InterfaceState.UnexpectedError => ThemeResourceHelper.FindBrush("StatusErrorSoftBrush", "#FCEAED"),
            InterfaceState.SessionExpired => ThemeResourceHelper.FindBrush("StatusWarningSoftBrush", "#FDF6E3"),
            InterfaceState.UpdateAvailable => ThemeResourceHelper.FindBrush("StatusInfoSoftBrush", "#EBF2FA"),
            _ => ThemeResourceHelper.FindBrush("StatusInfoSoftBrush", "#EBF2FA")
        };
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
