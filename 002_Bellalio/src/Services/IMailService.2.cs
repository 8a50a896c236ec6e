namespace Bellalio.Services;

/// <summary>
/// Abstracao para envio transacional de e-mail (verificacao de cadastro e recuperacao de senha).
/// </summary>
public interface IMailService
{
    /// <summary>Envia um e-mail HTML para o destinatario informado.</summary>
    Task SendAsync(string to, string subject, string htmlBody, CancellationToken ct = default);
}
