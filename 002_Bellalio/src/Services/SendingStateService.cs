using Bellalio.Models;

namespace Bellalio.Services;

/// <summary>
/// Store em memória com os parâmetros de envio da última campanha iniciada.
/// Os listeners do motor ainda leem <c>SendingBatchSize</c>/<c>SendingRandomDelay</c>
/// do MainViewModel; durante a migração, o VM continua sendo a fonte de estado bruta,
/// e este store é mantido sincronizado na fronteira de uma campanha.
/// </summary>
public class SendingStateService : ISendingStateService
{
    private readonly IActionLogService _actionLog;
    private SendingParameters _parameters = new();

    /// <summary>
    /// With no log service supplied, a new ActionLogService is created, so _actionLog is never
    /// null.
    /// </summary>
    public SendingStateService(IActionLogService? actionLogService = null)
    {
        _actionLog = actionLogService ?? new ActionLogService();
    }

    public SendingParameters Parameters => _parameters;

    public int SelectedRecipientCount { get; private set; }

    public event Action? RecipientCountChanged;

    public void ApplyParameters(SendingParameters parameters)
    {
        using var act = _actionLog.BeginAction("ApplyParameters", "SendingStateService");

        try
        {
            // Keeps the result of Clone rather than the caller's object, so later edits to the
            // argument do not reach Parameters.
            _parameters = parameters.Clone();
            act.Complete();
        }
        catch (Exception ex)
        {
            act.Fail(ex);
            throw;
        }
    }

    public void UpdateSelectedRecipientCount(int count)
    {
        using var act = _actionLog.BeginAction("UpdateSelectedRecipientCount", "SendingStateService");

        try
        {
            // An unchanged count completes without raising RecipientCountChanged, so handlers run
            // only on real changes.
            if (SelectedRecipientCount == count)
            {
                act.Complete();
                return;
            }

            // Set before the event fires so handlers read the new value; if a handler throws, the
            // count stays updated and the exception is rethrown.
            SelectedRecipientCount = count;
            RecipientCountChanged?.Invoke();

            act.Complete();
        }
        catch (Exception ex)
        {
            act.Fail(ex);
            throw;
        }
    }
}
