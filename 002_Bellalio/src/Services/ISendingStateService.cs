/*
 * Holds the applied SendingParameters and a selected recipient count, and raises
 * RecipientCountChanged for that count.
 */
using System;
using Bellalio.Models;

namespace Bellalio.Services;

public interface ISendingStateService
{
    SendingParameters? Parameters { get; }
    int SelectedRecipientCount { get; }

    event Action? RecipientCountChanged;

    void ApplyParameters(SendingParameters parameters);
    void UpdateSelectedRecipientCount(int count);
}
