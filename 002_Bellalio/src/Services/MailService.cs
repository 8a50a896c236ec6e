/*
 * Sends one HTML e-mail by speaking SMTP over a raw TcpClient, using the compiled AppConfig e-mail
 * settings. SendAsync reads the settings, and SendSmtpAsync then runs the dialogue: greeting,
 * EHLO, TLS, AUTH LOGIN, MAIL FROM, RCPT TO, DATA, QUIT. ReadResponseAsync collects each
 * multi-line reply, and EnsureReply checks its last line's code. Port 465 uses TLS from the start.
 * Other ports switch to TLS through STARTTLS, and the send is refused before authentication if
 * neither is possible.
 */
namespace Bellalio.Services;

/// <summary>
/// Serviço de envio de e-mails transacionais via SMTP.
/// Implementa o diálogo SMTP diretamente sobre TcpClient, sem dependência externa.
/// </summary>
public class MailService : IMailService
{
    /// <summary>
    /// Throws InvalidOperationException when the settings are incomplete. The configured user name
    /// is also used as the sender address.
    /// </summary>
    public async Task SendAsync(string to, string subject, string htmlBody, System.Threading.CancellationToken ct = default)
    {
        var cfg = ReadEmailConfig()
                  ?? throw new InvalidOperationException("Configuração de e-mail não encontrada em AppConfig.");

        await SendSmtpAsync(cfg.Host, cfg.Port, cfg.User, cfg.Password, cfg.User, to, subject, htmlBody, ct);
    }

    /// <summary>
    /// Returns null if host, user or password is blank. The port is copied without any check.
    /// </summary>
    private static EmailConfig? ReadEmailConfig()
    {
        // Usa AppConfig.Email (configuração compilada).
        var email = Config.AppConfig.Email;
        if (string.IsNullOrWhiteSpace(email.Host) || string.IsNullOrWhiteSpace(email.User) || string.IsNullOrWhiteSpace(email.Password))
            return null;

        return new EmailConfig
        {
            Host = email.Host,
            Port = email.Port,
            User = email.User,
            Password = email.Password
        };
    }

    private static async Task SendSmtpAsync(string host, int port, string user, string password, string from, string to, string subject, string htmlBody, System.Threading.CancellationToken ct)
    {
        from = StripLineBreaks(from);
        // Removing CR and LF keeps each of these values on the single command or header line it is
        // written into.
        to = StripLineBreaks(to);
        subject = StripLineBreaks(subject);

        // The TcpClient and network stream are disposed by their using statements. The SslStream
        // leaves the inner stream open and is disposed separately in the finally block.
        using var tcp = new System.Net.Sockets.TcpClient();
        await tcp.ConnectAsync(host, port, ct);
        using var stream = tcp.GetStream();

        System.IO.Stream effectiveStream = stream;
        System.Net.Security.SslStream? ssl = null;
        try
        {
        // Port 465 negotiates TLS before the server greeting is read. Any other port starts in
        // plain text.
        if (port == 465)
        {
            // Implicit TLS (SMTPS)
            ssl = new System.Net.Security.SslStream(stream, leaveInnerStreamOpen: true);
            await ssl.AuthenticateAsClientAsync(new System.Net.Security.SslClientAuthenticationOptions
            {
                TargetHost = host
            }, ct);
            effectiveStream = ssl;
        }

        // The writer uses UTF-8 without a BOM, so no BOM bytes come before EHLO. AutoFlush sends
        // each line at once, before its reply is read.
        var reader = new System.IO.StreamReader(effectiveStream, System.Text.Encoding.ASCII, false, 1024, leaveOpen: true);
        var writer = new System.IO.StreamWriter(effectiveStream, new System.Text.UTF8Encoding(false), 1024, leaveOpen: true) { AutoFlush = true };

        // Aguarda 220 inicial
        await ReadResponseAsync(reader, ct);

        // EHLO
        await writer.WriteLineAsync(("EHLO " + Environment.MachineName).AsMemory(), ct);
        // This reply's extension lines are what SupportsStartTls inspects.
        var ehloResponse = await ReadResponseAsync(reader, ct);

        // Demais portas: STARTTLS quando o servidor oferece a extensão.
        if (ssl == null && SupportsStartTls(ehloResponse))
        {
            await writer.WriteLineAsync("STARTTLS".AsMemory(), ct);
            // The reply to STARTTLS is read, without a code check, before the TLS handshake starts
            // on the same socket.
            await ReadResponseAsync(reader, ct); // 220

            ssl = new System.Net.Security.SslStream(stream, leaveInnerStreamOpen: true);
            await ssl.AuthenticateAsClientAsync(new System.Net.Security.SslClientAuthenticationOptions
            {
                TargetHost = host
            }, ct);
            effectiveStream = ssl;

            // New reader and writer are built over the TLS stream, because the earlier ones are
            // bound to the plain stream.
            reader = new System.IO.StreamReader(effectiveStream, System.Text.Encoding.ASCII, false, 1024, leaveOpen: true);
            writer = new System.IO.StreamWriter(effectiveStream, new System.Text.UTF8Encoding(false), 1024, leaveOpen: true) { AutoFlush = true };

            // EHLO após TLS
            await writer.WriteLineAsync(("EHLO " + Environment.MachineName).AsMemory(), ct);
            // EHLO is sent again because the session state is reset once TLS is negotiated.
            await ReadResponseAsync(reader, ct);
        }

        // When neither implicit TLS nor STARTTLS was used, the method throws here, so the user and
        // password are never written.
        if (ssl == null)
            throw new InvalidOperationException("Servidor SMTP não oferece conexão TLS; credenciais não enviadas.");

        // AUTH LOGIN
        await writer.WriteLineAsync("AUTH LOGIN".AsMemory(), ct);
        // AUTH LOGIN expects a 334 prompt before the base64 user name and another before the
        // base64 password, then 235. A 535 rejection fails EnsureReply and throws.
        EnsureReply(await ReadResponseAsync(reader, ct), "334"); // 334
        await writer.WriteLineAsync(Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(user)).AsMemory(), ct);
        EnsureReply(await ReadResponseAsync(reader, ct), "334"); // 334
        await writer.WriteLineAsync(Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(password)).AsMemory(), ct);
        EnsureReply(await ReadResponseAsync(reader, ct), "235"); // 235 ou 535 (falha)

        // MAIL FROM
        await writer.WriteLineAsync(("MAIL FROM:<" + from + ">").AsMemory(), ct);
        EnsureReply(await ReadResponseAsync(reader, ct), "250");

        // RCPT TO
        await writer.WriteLineAsync(("RCPT TO:<" + to + ">").AsMemory(), ct);
        // 250, 251 and 252 all accept the recipient.
        EnsureReply(await ReadResponseAsync(reader, ct), "25");

        // DATA
        await writer.WriteLineAsync("DATA".AsMemory(), ct);
        // 354 is the server's signal to send headers and body.
        EnsureReply(await ReadResponseAsync(reader, ct), "354"); // 354

        // Headers + body
        await writer.WriteLineAsync(("From: " + from).AsMemory(), ct);
        await writer.WriteLineAsync(("To: " + to).AsMemory(), ct);
        await writer.WriteLineAsync(("Subject: " + subject).AsMemory(), ct);
        await writer.WriteLineAsync("MIME-Version: 1.0".AsMemory(), ct);
        await writer.WriteLineAsync("Content-Type: text/html; charset=UTF-8".AsMemory(), ct);
        // The "R" format produces the RFC 1123 date form ending in GMT.
        await writer.WriteLineAsync($"Date: {DateTime.UtcNow:R}".AsMemory(), ct);
        // The empty line separates the headers from the HTML body.
        await writer.WriteLineAsync("".AsMemory(), ct);
        await writer.WriteAsync(htmlBody.AsMemory(), ct);
        await writer.WriteLineAsync("".AsMemory(), ct);
        // A lone dot ends DATA. The empty line written before it puts the dot on its own line even
        // when the body has no trailing newline.
        await writer.WriteLineAsync(".".AsMemory(), ct);
        EnsureReply(await ReadResponseAsync(reader, ct), "250");

        // QUIT
        await writer.WriteLineAsync("QUIT".AsMemory(), ct);
        // The reply to QUIT is read but not checked, since the message was already accepted with
        // 250.
        await ReadResponseAsync(reader, ct);
        }
        finally
        {
            ssl?.Dispose();
        }
    }

    /// <summary>
    /// Null becomes an empty string.
    /// </summary>
    private static string StripLineBreaks(string? value)
    {
        return value?.Replace("\r", string.Empty).Replace("\n", string.Empty) ?? string.Empty;
    }

    /// <summary>
    /// Only the last line of a multi-line reply is checked, by prefix. For example, the prefix "25"
    /// accepts 250, 251 and 252. An empty reply, meaning the connection closed, throws with
    /// "(vazia)".
    /// </summary>
    private static void EnsureReply(List<string> response, string code)
    {
        if (response.Count == 0 || !response[^1].StartsWith(code, StringComparison.Ordinal))
            throw new InvalidOperationException("Resposta SMTP inesperada: " + (response.Count == 0 ? "(vazia)" : response[^1]));
    }

    /// <summary>
    /// Looks at the text after the 3-digit code and its separator. "250-STARTTLS" and "250
    /// STARTTLS" match, while "250-AUTH LOGIN" does not.
    /// </summary>
    private static bool SupportsStartTls(List<string> response)
    {
        foreach (var line in response)
        {
            if (line.Length > 4 && string.Equals(line.Substring(4).Trim(), "STARTTLS", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Reads lines until one does not have '-' as its fourth character, which marks the last line
    /// of an SMTP reply. For example, "250-host", "250-STARTTLS", "250 OK" returns three lines. A
    /// closed connection or a line shorter than 4 characters also ends the reply.
    /// </summary>
    private static async Task<List<string>> ReadResponseAsync(System.IO.StreamReader reader, System.Threading.CancellationToken ct)
    {
        var lines = new List<string>();
        while (true)
        {
            var line = await reader.ReadLineAsync(ct);
            Serilog.Log.Debug("SMTP: {Line}", line);
            if (line == null)
                break;
            lines.Add(line);
            if (line.Length < 4 || line[3] != '-')
                break;
        }
        return lines;
    }

    private sealed class EmailConfig
    {
        public string Host { get; set; } = string.Empty;
        public int Port { get; set; }
        public string User { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
    }
}
