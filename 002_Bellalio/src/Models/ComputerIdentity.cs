/*
 * Pairs two strings, CodeId and PassId, both starting empty.
 */
namespace Bellalio.Models
{
    public class ComputerIdentity
    {
        public string CodeId { get; set; } = string.Empty;
        public string PassId { get; set; } = string.Empty;
    }

}
