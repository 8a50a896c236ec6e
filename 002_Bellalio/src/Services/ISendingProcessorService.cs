/*
 * Runs a sending job held as ActiveJob and exposes its progress, records and pause state. It
 * reports through progress, completion and error events, and it must be disposed asynchronously.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Bellalio.Models;

namespace Bellalio.Services;

public interface ISendingProcessorService : IAsyncDisposable
{
    SendingJob? ActiveJob { get; }
    SendingProgress Progress { get; }
    IReadOnlyList<SendingRecord> Records { get; }
    bool IsProcessing { get; }
    bool IsPaused { get; }
    bool HasIncompleteJob { get; }
    SendingProgressState? LastPersistedState { get; }

    Task StartSendingAsync(SendingJob job, CancellationToken ct = default);
    /// <summary>
    /// Returns a bool, unlike StartSendingAsync, so the caller learns whether a job was resumed.
    /// HasIncompleteJob and LastPersistedState describe the job it may pick up.
    /// </summary>
    Task<bool> TryResumeAsync(CancellationToken ct = default);
    Task PauseAsync();
    Task ResumeAsync();
    Task CancelAsync();
    /// <summary>
    /// Clears the last result without starting or stopping a job.
    /// </summary>
    void ClearLastResult();

    event EventHandler<SendingProgressEventArgs>? ProgressChanged;
    event EventHandler<SendingCompletedEventArgs>? SendingCompleted;
    event EventHandler<SendingErrorEventArgs>? SendingError;
}
