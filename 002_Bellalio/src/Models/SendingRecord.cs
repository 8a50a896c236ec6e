namespace Bellalio.Models;

/// <summary>
/// Registro de uma mensagem processada num envio.
/// </summary>
public class SendingRecord
{
    public DateTime Timestamp { get; set; }
    public string ContactId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string? Error { get; set; }
}
