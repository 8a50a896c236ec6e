namespace Bellalio.Services;

/// <summary>
/// Interface para envio de e-mails transacionais.
/// Abstracao para envio transacional de e-mail (verificacao de cadastro e recuperacao de senha).
/// </summary>
public interface IMailService
{
    /// <summary>
    /// Envia um e-mail para o destinatário informado.
    /// Envia um e-mail HTML para o destinatario informado.
    /// </summary>
    /// <param name="to">E-mail do destinatário.</param>
    /// <param name="subject">Assunto do e-mail.</param>
    /// <param name="htmlBody">Corpo do e-mail em HTML.</param>
    /// <param name="ct">Token de cancelamento.</param>
    Task SendAsync(string to, string subject, string htmlBody, CancellationToken ct = default);
}
