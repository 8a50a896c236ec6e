/*
 * Reports whether a conditional update on tbenviocontatos succeeded; the two factories keep
 * Success and Reason paired, Ok with None and Fail with the given reason and optional message.
 */
namespace Bellalio.Models;

/// <summary>
/// Resultado padronizado de atualização condicional em <c>tbenviocontatos</c>.
/// </summary>
public sealed class ContactUpdateResult
{
    public bool Success { get; init; }
    public ContactUpdateFailure Reason { get; init; }
    public string? Message { get; init; }

    public static ContactUpdateResult Ok() => new()
    {
        Success = true,
        Reason = ContactUpdateFailure.None
    };

    public static ContactUpdateResult Fail(ContactUpdateFailure reason, string? message = null) => new()
    {
        Success = false,
        Reason = reason,
        Message = message
    };
}
