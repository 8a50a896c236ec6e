/*
 * Times one logged action: construction logs the start and starts a stopwatch, then the first of
 * Complete, Fail or Cancel logs the outcome with the elapsed milliseconds and stops the clock.
 * Later outcome calls, and any call after Dispose, are ignored. Disposing without an explicit
 * outcome logs completion if ExpectSuccess was called, otherwise a failure with a fixed reason, so
 * a using block that reaches Dispose ends with exactly one outcome entry.
 */
using System.Diagnostics;

namespace Bellalio.Services;

public sealed class ActionLogTimer : IDisposable
{
    private readonly IActionLogService _logService;
    private readonly string _action;
    private readonly string _source;
    private readonly string? _instanceId;
    private readonly string? _details;
    private readonly Stopwatch _stopwatch;
    /// <summary>
    /// Set by the first outcome call so that no second outcome is logged, by another call or by
    /// Dispose.
    /// </summary>
    private bool _completed;
    /// <summary>
    /// Chooses what Dispose logs when no outcome was given: true means completed, false means
    /// failed.
    /// </summary>
    private bool _successPath;
    private bool _disposed;

    internal ActionLogTimer(IActionLogService logService, string action, string source, string? instanceId, string? details)
    {
        _logService = logService;
        _action = action;
        _source = source;
        _instanceId = instanceId;
        _details = details;
        _stopwatch = Stopwatch.StartNew();

        _logService.LogActionStarted(action, source, instanceId, details);
    }

    /// <summary>
    /// Keeps growing until an outcome call or Dispose stops the stopwatch, then stays fixed.
    /// </summary>
    public long ElapsedMs => _stopwatch.ElapsedMilliseconds;

    public void ExpectSuccess()
    {
        _successPath = true;
    }

    public void Complete(string? details = null)
    {
        if (_completed || _disposed) return;
        _completed = true;
        _successPath = true;
        _stopwatch.Stop();
        // A details argument overrides the constructor details only for this entry; null keeps the
        // original text.
        _logService.LogActionCompleted(_action, _source, _instanceId, details ?? _details, _stopwatch.ElapsedMilliseconds);
    }

    public void Fail(Exception ex, string? details = null)
    {
        if (_completed || _disposed) return;
        _completed = true;
        _stopwatch.Stop();
        _logService.LogActionFailed(_action, _source, ex, _instanceId, details ?? _details, _stopwatch.ElapsedMilliseconds);
    }

    public void Fail(string reason, string? details = null)
    {
        if (_completed || _disposed) return;
        _completed = true;
        _stopwatch.Stop();
        _logService.LogActionFailed(_action, _source, reason, _instanceId, details ?? _details, _stopwatch.ElapsedMilliseconds);
    }

    public void Cancel(string? details = null)
    {
        if (_completed || _disposed) return;
        _completed = true;
        _stopwatch.Stop();
        _logService.LogActionCancelled(_action, _source, _instanceId, details ?? _details, _stopwatch.ElapsedMilliseconds);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        if (!_completed)
        {
            _stopwatch.Stop();
            if (_successPath)
            {
                _logService.LogActionCompleted(_action, _source, _instanceId, _details, _stopwatch.ElapsedMilliseconds);
            }
            else
            {
                _logService.LogActionFailed(_action, _source, "Ação encerrada sem conclusão explícita", _instanceId, _details, _stopwatch.ElapsedMilliseconds);
            }
        }
    }
}
