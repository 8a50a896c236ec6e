using System;

namespace Bellalio.Services;

/// <summary>
/// Tipo do toast exibido no canto superior direito.
/// </summary>
public enum ToastType
{
    /// <summary>
    /// Values 0 to 3 rise with severity. Info is also the unset value and the default for Show.
    /// Keep these numbers fixed, because code that casts or compares them depends on them.
    /// </summary>
    Info = 0,
    Success = 1,
    Warning = 2,
    Error = 3
}

/// <summary>
/// Servico de toasts transiente: raise ToastRequested publicado pelo ViewModel;
/// MainWindow se inscreve e insere overlay na toast stack.
/// </summary>
public interface IToastService
{
    /// <summary>Evento disparado quando um novo toast deve ser exibido.</summary>
    event Action<string, ToastType>? ToastRequested;

    /// <summary>Exibe toast transiente.</summary>
    void Show(string message, ToastType type = ToastType.Info);

    /// <summary>Atalho para toast de sucesso.</summary>
    void Success(string message);

    /// <summary>Atalho para toast de erro.</summary>
    void Error(string message);

    /// <summary>Atalho para toast de warning.</summary>
    void Warning(string message);
}
