/*
 * Declares the modal prompts the app shows, plus the two result enums its three-way dialogs
 * return.
 */
using Bellalio.Models;

namespace Bellalio.Services;

public interface IDialogService
{
    bool Confirm(string title, string message);
    bool ConfirmWithSimInput(string title, string message, string screenCode);
    ListDeleteOptionResult ShowListDeleteOptions(string title, string message, string screenCode);
    void ShowMessage(string title, string message);
    NodePrerequisiteResult ShowNodePrerequisiteDialog(string title, string message, bool isInstallerAvailable);
    void ShowOsIncompatibilityDialog(OperatingSystemCompatibilityResult result);
}

public enum ListDeleteOptionResult
{
    /// <summary>
    /// Cancel is the first member, so a default ListDeleteOptionResult value means cancel.
    /// </summary>
    Cancel,
    DeleteContactsOnly,
    DeleteContactsAndList
}

public enum NodePrerequisiteResult
{
    /// <summary>
    /// Install is the first member, so a default NodePrerequisiteResult value means install, not
    /// cancel.
    /// </summary>
    Install,
    Recheck,
    Cancel
}
