/*
 * Forwards toast messages to whatever handler is attached to ToastRequested; Success, Error and
 * Warning only fix the type passed to Show, whose default type is Info.
 */
using System;

namespace Bellalio.Services;

public class ToastService : IToastService
{
    private readonly IActionLogService _actionLog;

    public ToastService(IActionLogService? actionLogService = null)
    {
        _actionLog = actionLogService ?? new ActionLogService();
    }

    public event Action<string, ToastType>? ToastRequested;

    public void Show(string message, ToastType type = ToastType.Info)
    {
        // With no subscriber nothing is shown.
        ToastRequested?.Invoke(message, type);
    }

    public void Success(string message) => Show(message, ToastType.Success);
    public void Error(string message) => Show(message, ToastType.Error);
    public void Warning(string message) => Show(message, ToastType.Warning);
}
