/*
 * Pairs an ErrorAction value with its display label, both fixed at construction, for selection
 * lists.
 */
using Bellalio.Models;

namespace Bellalio.ViewModels
{
    public class ErrorActionItem
    {
        public ErrorActionItem(ErrorAction value, string displayName)
        {
            Value = value;
            DisplayName = displayName;
        }

        public ErrorAction  Value       { get; }
        public string       DisplayName { get; }
    }
}
