/*
 * Generates a four-digit verification code, keeps it in the instance, and checks codes typed by
 * the user against it, allowing at most five attempts. Sending builds an HTML message with an
 * embedded logo and delivers it through a hand-written SMTP client. That client tries the
 * configured port and then 465 and 587, using implicit TLS on 465 and STARTTLS on any other port.
 * If SMTP fails with a connection, TLS, timeout or protocol error, the same HTML is posted as JSON
 * to an HTTPS endpoint. SendCodeAsync must run before VerifyCode has anything to check, and Clear
 * discards the pending code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Bellalio.Models;

namespace Bellalio.Services;

/// <summary>
/// Holds at most one pending code per instance, so each send replaces whatever code was waiting.
/// </summary>
public class EmailVerificationService : IEmailVerificationService
{
    /// <summary>
    /// Null before the first send, after Clear, and after a sixth verification attempt.
    /// </summary>
    private VerificationCode? _currentCode;
    private readonly IActionLogService _actionLog;
    /// <summary>
    /// Shared by all instances and filled on first use. An empty string means loading already
    /// failed, and later e-mails go without the logo.
    /// </summary>
    private static string? _logoDataUri;

    public EmailVerificationService(IActionLogService actionLogService)
    {
        _actionLog = actionLogService;
    }

    /// <summary>
    /// Any failure, including one from the HTTPS fallback, is logged, marked on the action timer
    /// and rethrown to the caller.
    /// </summary>
    public async Task SendCodeAsync(string email, CancellationToken ct = default)
    {
        using var timer = _actionLog.BeginAction("SendEmailCode", "EmailVerificationService");
        try
        {
            // The previous code is excluded, so a resend never produces the same four digits twice
            // in a row.
            var code = GenerateCode(_currentCode?.Code);
            // The code is stored before anything is sent, so a failed send still replaces the
            // previous code.
            _currentCode = new VerificationCode
            {
                Code = code,
                CreatedAt = DateTime.UtcNow,
                ExpiresAt = DateTime.UtcNow.AddMinutes(10)
            };

            Serilog.Log.Information("Código de verificação gerado");

            // A null result, when host, user or password is blank, goes straight to the outer
            // catch and skips the HTTPS fallback.
            var config = ReadEmailConfig();
            if (config == null)
            {
                throw new InvalidOperationException("Configuração de e-mail não encontrada. Verifique as variáveis de ambiente de e-mail.");
            }

            Serilog.Log.Information("Enviando código por SMTP {Host}:{Port} para {To}", config.Host, config.Port, email);

            // GenerateCode always returns four digits, so "0042" is shown as "00.42".
            var formattedCode = $"{code[..2]}.{code[2..]}";
            var plainBody = $"Olá,\n\nSeja bem vindo!\n\n*Bellalio Manager*.";
            var htmlBody = BuildEmailHtml(plainBody, formattedCode);

            Serilog.Log.Debug("HTML do e-mail montado");

            try
            {
                // The SMTP user doubles as the From address.
                await SendSmtpAsync(config.Host, config.Port, config.User, config.Password, config.User, email, "Código de validação - Bellalio Manager", htmlBody, ct);
            }
            catch (Exception smtpEx) when (smtpEx is AuthenticationException or IOException or SocketException or TimeoutException or SmtpProtocolException or InvalidOperationException)
            {
                // Only the filtered exception types switch to HTTPS; ArgumentException for a bad
                // address and caller cancellation propagate directly.
                Serilog.Log.Warning(smtpEx, "SMTP falhou; iniciando fallback HTTPS");
                await SendHttpFallbackAsync(config, email, "Código de validação - Bellalio Manager", htmlBody, ct);
            }

            // Reached only after SMTP or the fallback reported success.
            timer.Complete();
            Serilog.Log.Information("Código de e-mail enviado para {To}", email);
        }
        catch (Exception ex)
        {
            timer.Fail(ex);
            Serilog.Log.Error(ex, "Erro ao enviar código de e-mail");
            // A bare throw keeps the original exception and stack trace for the caller.
            throw;
        }
    }

    /// <summary>
    /// Returns false without counting an attempt when no code is pending.
    /// </summary>
    public bool VerifyCode(string code)
    {
        if (_currentCode == null)
            return false;

        // Correct and wrong entries both count, and the count rises before the comparison.
        _currentCode.Attempts++;

        // Attempts 1 to 5 are compared. The sixth call discards the code and returns false even if
        // the entry is right.
        if (_currentCode.Attempts > 5)
        {
            _currentCode = null;
            return false;
        }

        // The expiry and use checks live in IsValid. Here the code is only marked used on a match
        // and stays stored.
        if (_currentCode.IsValid(code))
        {
            _currentCode.IsUsed = true;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns the stored code as it is, including one already marked used, or null when none is
    /// pending.
    /// </summary>
    public string? GetCurrentCode()
    {
        return _currentCode?.Code;
    }

    public void Clear()
    {
        _currentCode = null;
    }

    /// <summary>
    /// Loops until the result differs from excludeCode; with a null exclusion the first draw is
    /// returned.
    /// </summary>
    private static string GenerateCode(string? excludeCode = null)
    {
        string code;
        do
        {
            // Four bytes from the cryptographic generator give one 32-bit integer.
            var bytes = RandomNumberGenerator.GetBytes(4);
            // The absolute value modulo 10000 yields 0 to 9999; for example 123456 becomes 3456.
            var number = Math.Abs(BitConverter.ToInt32(bytes, 0)) % 10000;
            // "D4" pads with leading zeros, so 42 becomes "0042" and the code is always four
            // characters.
            code = number.ToString("D4");
        } while (code == excludeCode);
        return code;
    }

    /// <summary>
    /// The first call does the work; every later call returns the cached field, whether it holds a
    /// data URI or the empty string.
    /// </summary>
    private static string GetLogoDataUri()
    {
        if (_logoDataUri != null) return _logoDataUri;

        try
        {
            // The resource lookup is reached through OpenLogoStream so that a failure is caught by
            // this try.
            using var logoStream = OpenLogoStream();
            if (logoStream is not null)
            {
                using var ms = new MemoryStream();
                logoStream.CopyTo(ms);
                var base64 = Convert.ToBase64String(ms.ToArray());
                _logoDataUri = $"data:image/png;base64,{base64}";
                return _logoDataUri;
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Falha ao carregar logotipo para template de e-mail");
        }

        // Both a missing resource and an exception leave the empty string cached, so loading is
        // not retried.
        _logoDataUri = string.Empty;
        return _logoDataUri;
    }

    /// <summary>
    /// Kept in its own method so that a process without WPF fails here, inside GetLogoDataUri's
    /// try, and the e-mail goes without the logo.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static Stream? OpenLogoStream() =>
        System.Windows.Application.GetResourceStream(
            new Uri("pack://application:,,,/Assets/img/LogoBellalioBranco.png"))?.Stream;

    /// <summary>
    /// The message text is already HTML-encoded by ConvertPlainToHtml, while formattedCode is
    /// inserted as is.
    /// </summary>
    private static string BuildEmailHtml(string plainBody, string formattedCode)
    {
        var messageHtml = ConvertPlainToHtml(plainBody);
        var logoDataUri = GetLogoDataUri();
        // The logo appears twice, at 56 pixels in the header and 90 in the footer. With no logo
        // both img tags are left out and the table cells stay empty.
        var headerLogoHtml = string.IsNullOrEmpty(logoDataUri)
            ? ""
            : $"<img src=\"{logoDataUri}\" width=\"56\" height=\"56\" alt=\"Bellalio\" style=\"display:block;border:0;\" />";
        var footerLogoHtml = string.IsNullOrEmpty(logoDataUri)
            ? ""
            : $"<img src=\"{logoDataUri}\" width=\"90\" height=\"90\" alt=\"Bellalio\" style=\"display:block;border:0;\" />";

        return $"""
        <!DOCTYPE html>
        <html>
        <head>
        <meta charset="utf-8">
        <meta name="viewport" content="width=device-width, initial-scale=1.0">
        </head>
        <body style="margin:0;padding:0;background-color:#f4f4f4;font-family:Montserrat,Segoe UI,Roboto,Arial,sans-serif;">
        <table role="presentation" cellpadding="0" cellspacing="0" width="100%" style="background-color:#f4f4f4;">
        <tr><td align="center" style="padding:20px 0;">
        <table role="presentation" cellpadding="0" cellspacing="0" width="600" style="max-width:600px;width:100%;">

        <!-- Header -->
        <tr><td bgcolor="#3E4095" style="background-color:#3E4095;background-image:linear-gradient(135deg,#3E4095,#006FB7);padding:24px 32px;border-radius:12px 12px 0 0;">
        <table role="presentation" cellpadding="0" cellspacing="0" width="100%">
        <tr>
        <td style="vertical-align:middle;">
        <table role="presentation" cellpadding="0" cellspacing="0">
        <tr>
        <td style="padding-right:14px;vertical-align:middle;">
        {headerLogoHtml}
        </td>
        <td style="vertical-align:middle;font-size:22px;font-weight:600;color:#ffffff;font-family:Montserrat,Segoe UI,Roboto,Arial,sans-serif;">Bellalio Manager</td>
        </tr>
        </table>
        </td>
        </tr>
        </table>
        </td></tr>

        <!-- Content -->
        <tr><td style="background-color:#ffffff;padding:40px 32px;">
        {messageHtml}
        <h4 style="margin:0 0 12px;font-size:16px;font-weight:600;color:#333333;font-family:Montserrat,Segoe UI,Roboto,Arial,sans-serif;">Código de validação: <strong>{formattedCode}</strong></h4>
        </td></tr>

        <!-- Footer -->
        <tr><td bgcolor="#3E4095" style="background-color:#3E4095;background-image:linear-gradient(135deg,#3E4095,#006FB7);padding:32px;border-radius:0 0 12px 12px;">
        <table role="presentation" cellpadding="0" cellspacing="0" width="100%">
        <tr>
        <td style="width:90px;vertical-align:top;padding-right:24px;">
        {footerLogoHtml}
        </td>
        <td style="vertical-align:top;">
        <table role="presentation" cellpadding="0" cellspacing="0" width="100%">
        <tr>
        <td style="padding-right:24px;vertical-align:top;">
        <p style="margin:0 0 12px;font-size:15px;font-weight:600;color:#ffffff;font-family:Montserrat,Segoe UI,Roboto,Arial,sans-serif;">Serviços</p>
        <p style="margin:0 0 6px;font-size:13px;color:rgba(255,255,255,0.8);font-family:Montserrat,Segoe UI,Roboto,Arial,sans-serif;">Automação Comercial.</p>
        <p style="margin:0 0 6px;font-size:13px;color:rgba(255,255,255,0.8);font-family:Montserrat,Segoe UI,Roboto,Arial,sans-serif;">Cobrança de Dívidas.</p>
        <p style="margin:0;font-size:13px;color:rgba(255,255,255,0.8);font-family:Montserrat,Segoe UI,Roboto,Arial,sans-serif;">Automação de Mensagens Corporativas.</p>
        </td>
        <td style="width:1px;background-color:rgba(255,255,255,0.2);vertical-align:stretch;">&nbsp;</td>
        <td style="padding-left:24px;vertical-align:top;">
        <p style="margin:0 0 12px;font-size:15px;font-weight:600;color:#ffffff;font-family:Montserrat,Segoe UI,Roboto,Arial,sans-serif;">Contato</p>
        <p style="margin:0 0 6px;font-size:13px;color:rgba(255,255,255,0.8);font-family:Montserrat,Segoe UI,Roboto,Arial,sans-serif;">Comercial: (00) 9.0000-0001</p>
        <p style="margin:0 0 6px;font-size:13px;color:rgba(255,255,255,0.8);font-family:Montserrat,Segoe UI,Roboto,Arial,sans-serif;">Suporte: (00) 9.0000-0002</p>
        <p style="margin:0;font-size:13px;color:rgba(255,255,255,0.8);font-family:Montserrat,Segoe UI,Roboto,Arial,sans-serif;">contato@empresa.example</p>
        </td>
        </tr>
        </table>
        </td>
        </tr>
        <tr><td colspan="2" style="padding-top:20px;">
        <hr style="border:none;border-top:1px solid rgba(255,255,255,0.15);margin:0;">
        <p style="margin:14px 0 0;font-size:12px;color:rgba(255,255,255,0.6);text-align:center;font-family:Montserrat,Segoe UI,Roboto,Arial,sans-serif;">© Desenvolvido por: 00.000.000/0001-00 - Empresa Exemplo Ltda</p>
        </td></tr>
        </table>
        </td></tr>

        </table>
        </td></tr>
        </table>
        </body>
        </html>
        """;
    }

    /// <summary>
    /// Turns each line of plain text into one styled paragraph.
    /// </summary>
    private static string ConvertPlainToHtml(string text)
    {
        var sb = new StringBuilder();
        // Splitting on '\n' and trimming a trailing '\r' treats LF and CRLF input alike.
        foreach (var line in text.Split('\n'))
        {
            // Encoding runs before the asterisk rewrite, so the only raw tags in the output are
            // the inserted strong tags. HtmlEncode leaves '*' alone, so the pattern still matches.
            // For example, "*Bellalio Manager*." becomes "<strong>Bellalio Manager</strong>.". An
            // empty line still produces an empty paragraph.
            var encoded = WebUtility.HtmlEncode(line.TrimEnd('\r'));
            encoded = System.Text.RegularExpressions.Regex.Replace(encoded, @"\*(.+?)\*", "<strong>$1</strong>");
            // HTML would collapse runs of spaces, so each pair becomes two non-breaking spaces; "a
            // b" keeps its double gap.
            encoded = encoded.Replace("  ", "&nbsp;&nbsp;");
            sb.AppendLine($"<p style=\"margin:0 0 12px;font-size:15px;color:#333333;line-height:1.6;font-family:Montserrat,Segoe UI,Roboto,Arial,sans-serif;\">{encoded}</p>");
        }
        return sb.ToString();
    }

    /// <summary>
    /// One client is shared by all instances. Its 15-second timeout covers each fallback request,
    /// response body included.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(15)
    };

    /// <summary>
    /// Code is 0 when the first three characters of the reply are not a number of 100 or more.
    /// </summary>
    private sealed class SmtpResponse
    {
        public int Code { get; }
        public string Raw { get; }

        public SmtpResponse(int code, string raw)
        {
            Code = code;
            Raw = raw;
        }
    }

    /// <summary>
    /// Listed in both retry filters, so a wrong reply code moves on to the next port and finally to
    /// the HTTPS fallback.
    /// </summary>
    private sealed class SmtpProtocolException : Exception
    {
        public string Stage { get; }
        public int SmtpCode { get; }

        public SmtpProtocolException(string stage, int smtpCode)
            : base($"SMTP falhou na etapa {stage}: código {smtpCode}")
        {
            Stage = stage;
            SmtpCode = smtpCode;
        }
    }

    /// <summary>
    /// Returns null when host, user or password is blank. ApiUrl and ApiKey may be empty here and
    /// are checked only by the fallback.
    /// </summary>
    private EmailConfig? ReadEmailConfig()
    {
        var emailConfig = Bellalio.Config.AppConfig.Email;
        if (string.IsNullOrWhiteSpace(emailConfig.Host)
            || string.IsNullOrWhiteSpace(emailConfig.User)
            || string.IsNullOrWhiteSpace(emailConfig.Password))
        {
            return null;
        }

        // A port of zero or less falls back to 465, the implicit-TLS port.
        return new EmailConfig
        {
            Host = emailConfig.Host,
            Port = emailConfig.Port > 0 ? emailConfig.Port : 465,
            User = emailConfig.User,
            Password = emailConfig.Password,
            ApiUrl = emailConfig.ApiUrl,
            ApiKey = emailConfig.ApiKey
        };
    }

    /// <summary>
    /// Posts the already built HTML as JSON and treats only a success status with "success": true
    /// in the body as delivered.
    /// </summary>
    private static async Task SendHttpFallbackAsync(
        EmailConfig config, string to, string subject, string htmlBody, CancellationToken ct)
    {
        // This InvalidOperationException escapes SendCodeAsync, because it is thrown outside the
        // SMTP catch.
        if (string.IsNullOrWhiteSpace(config.ApiUrl) || string.IsNullOrWhiteSpace(config.ApiKey))
        {
            throw new InvalidOperationException("Fallback HTTPS indisponível: ApiUrl/ApiKey não configurados.");
        }

        Serilog.Log.Information("Fallback HTTPS iniciado para {To} via {ApiUrl}", to, config.ApiUrl);

        using var request = new HttpRequestMessage(HttpMethod.Post, config.ApiUrl);
        // The key travels in a custom header, added without header validation.
        request.Headers.TryAddWithoutValidation("X-Bellalio-Key", config.ApiKey);

        var payload = new { to, subject, html = htmlBody };
        var json = JsonSerializer.Serialize(payload);
        request.Content = new StringContent(json, Encoding.UTF8, "application/json");

        // A timeout surfaces as an exception from SendAsync and is not turned into a rejection
        // message.
        using var response = await Http.SendAsync(request, ct);
        var body = await response.Content.ReadAsStringAsync(ct);

        // A non-success status is logged together with the response body before throwing.
        if (!response.IsSuccessStatusCode)
        {
            Serilog.Log.Warning("Fallback HTTPS HTTP {Status}: {Body}", (int)response.StatusCode, body);
            throw new HttpRequestException($"Fallback HTTPS falhou com status {(int)response.StatusCode}.");
        }

        // A body that is not valid JSON makes Parse throw, even after a success status.
        using var jsonResult = JsonDocument.Parse(body);
        // A missing "success" property counts as a rejection; a non-boolean value makes GetBoolean
        // throw.
        if (!jsonResult.RootElement.TryGetProperty("success", out var successProp) || !successProp.GetBoolean())
        {
            var error = jsonResult.RootElement.TryGetProperty("error", out var errProp)
                ? errProp.GetString()
                : null;
            Serilog.Log.Warning("Fallback HTTPS rejeitado: {Error}", error);
            throw new InvalidOperationException(error ?? "Fallback HTTPS rejeitado pelo servidor.");
        }

        Serilog.Log.Information("Fallback HTTPS OK para {To}", to);
    }

    /// <summary>
    /// Puts the configured port first and then adds 465 and 587 if they are not already present:
    /// 587 gives [587, 465], 465 gives [465, 587] and 25 gives [25, 465, 587].
    /// </summary>
    private static int[] BuildPortChain(int configuredPort)
    {
        var chain = new List<int> { configuredPort };
        if (configuredPort != 465) chain.Add(465);
        if (configuredPort != 587) chain.Add(587);
        return chain.ToArray();
    }

    /// <summary>
    /// Tries each port in turn and returns on the first full session that succeeds. Otherwise it
    /// rethrows the error from the last port.
    /// </summary>
    private static async Task SendSmtpAsync(string host, int port, string user, string password,
        string from, string to, string subject, string htmlBody, CancellationToken ct)
    {
        // A CR or LF in the recipient would end the RCPT TO line early and send the rest as a
        // separate command.
        if (to?.IndexOfAny(new[] { '\r', '\n' }) >= 0)
            throw new ArgumentException("Endereço de e-mail inválido.", nameof(to));

        Exception? lastError = null;
        // Only connection, TLS, timeout and protocol errors move on to the next port. Anything
        // else, cancellation included, stops the loop at once.
        foreach (var tryPort in BuildPortChain(port))
        {
            try
            {
                Serilog.Log.Information("SMTP conectando em {Host}:{Port}", host, tryPort);
                await SendSmtpCoreAsync(host, tryPort, user, password, from, to!, subject, htmlBody, ct);
                Serilog.Log.Information("SMTP OK em {Host}:{Port}", host, tryPort);
                return;
            }
            catch (Exception ex) when (ex is AuthenticationException or IOException or SocketException or TimeoutException or SmtpProtocolException)
            {
                lastError = ex;
                Serilog.Log.Warning("SMTP {Host}:{Port} falhou: {Error}", host, tryPort, ex.Message);
            }
        }
        // The chain always holds at least the configured port, so lastError is normally the last
        // port's failure.
        throw lastError ?? new InvalidOperationException("Falha ao enviar e-mail.");
    }

    /// <summary>
    /// Runs one complete SMTP session on one port: connect, TLS, EHLO, AUTH LOGIN, envelope, DATA
    /// and QUIT.
    /// </summary>
    private static async Task SendSmtpCoreAsync(string host, int port, string user, string password,
        string from, string to, string subject, string htmlBody, CancellationToken ct)
    {
        using var tcp = new TcpClient();
        // The ten-second connect limit is linked to the caller's token, so either one can cancel
        // the connect.
        using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        connectCts.CancelAfter(TimeSpan.FromSeconds(10));
        try
        {
            await tcp.ConnectAsync(host, port, connectCts.Token);
            Serilog.Log.Information("TCP conectado em {Host}:{Port}", host, port);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            Serilog.Log.Warning("Timeout TCP ao conectar em {Host}:{Port}", host, port);
            // A cancellation caused only by the ten-second limit becomes a TimeoutException so the
            // port loop retries. A cancellation from the caller passes through unchanged.
            throw new TimeoutException($"Tempo limite ao conectar em {host}:{port}.");
        }

        using var stream = tcp.GetStream();
        Stream baseStream;

        // Port 465 starts TLS before any SMTP traffic; any other port talks plain text until
        // STARTTLS.
        if (port == 465)
        {
            // Implicit TLS (SSL) for port 465
            Serilog.Log.Information("SMTP TLS implícito (porta 465) em {Host}", host);
            // With false, disposing the SslStream also closes the network stream beneath it.
            var ssl = new SslStream(stream, false);
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host }, ct);
            baseStream = ssl;
            Serilog.Log.Information("TLS implícito estabelecido em {Host}", host);
        }
        else
        {
            baseStream = stream;
        }

        // Replies are read as ASCII, while commands and the body are written as UTF-8 without a
        // byte-order mark.
        using var reader = new StreamReader(baseStream, Encoding.ASCII);
        // AutoFlush sends each line at once, before the following read waits for the server's
        // reply.
        using var writer = new StreamWriter(baseStream, new UTF8Encoding(false)) { AutoFlush = true };

        // The server greets first with 220; nothing is sent until that greeting is checked.
        await ValidateSmtpResponseAsync(reader, "Banner", 220, ct);

        await SendLineAndValidateAsync(writer, reader, "EHLO " + Environment.MachineName, "EHLO", 250, ct);

        // On non-465 ports STARTTLS is required. A reply other than 220 throws and moves on to the
        // next port, with no plain-text send.
        if (port != 465)
        {
            // STARTTLS flow for every port other than 465
            await SendLineAndValidateAsync(writer, reader, "STARTTLS", "STARTTLS", 220, ct);
            Serilog.Log.Information("SMTP STARTTLS em {Host}:{Port}", host, port);

            // TLS wraps the raw network stream, not the plain-text reader or writer, which go
            // unused after this point.
            var ssl = new SslStream(stream, false);
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host }, ct);
            baseStream = ssl;
            Serilog.Log.Information("STARTTLS estabelecido em {Host}:{Port}", host, port);

            // Re-bind reader/writer to the encrypted stream
            using var sslReader = new StreamReader(baseStream, Encoding.ASCII);
            // The session state starts over after TLS, so EHLO is sent again on the encrypted
            // channel.
            using var sslWriter = new StreamWriter(baseStream, new UTF8Encoding(false)) { AutoFlush = true };

            await SendLineAndValidateAsync(sslWriter, sslReader, "EHLO " + Environment.MachineName, "EHLO (pós-TLS)", 250, ct);

            // AUTH
            await SendLineAndValidateAsync(sslWriter, sslReader, "AUTH LOGIN", "AUTH", 334, ct);
            // AUTH LOGIN sends the user name and then the password, each base64-encoded and each
            // answered by 334 until the final 235.
            await SendLineAndValidateAsync(sslWriter, sslReader, Convert.ToBase64String(Encoding.ASCII.GetBytes(user)), "AUTH USER", 334, ct);
            await SendLineAndValidateAsync(sslWriter, sslReader, Convert.ToBase64String(Encoding.ASCII.GetBytes(password)), "AUTH PASSWORD", 235, ct);
            Serilog.Log.Information("SMTP autenticado em {Host}:{Port}", host, port);

            // Envelope
            await SendLineAndValidateAsync(sslWriter, sslReader, $"MAIL FROM:<{from}>", "MAIL FROM", 250, ct);
            // 250, 251 and 252 all count as an accepted recipient.
            await SendLineAndValidateAsync(sslWriter, sslReader, $"RCPT TO:<{to}>", "RCPT TO", 250, 251, 252, ct);
            await SendLineAndValidateAsync(sslWriter, sslReader, "DATA", "DATA", 354, ct);

            // MIME body
            await SendMimeBodyAsync(sslWriter, from, to, subject, htmlBody, ct);
            // The 250 read here answers the terminating dot written by SendMimeBodyAsync.
            await ValidateSmtpResponseAsync(sslReader, "BODY", 250, ct);
            Serilog.Log.Information("SMTP corpo aceito em {Host}:{Port}", host, port);

            // QUIT must get 221; any other reply throws even though the message was already
            // accepted.
            await SendLineAndValidateAsync(sslWriter, sslReader, "QUIT", "QUIT", 221, ct);
            Serilog.Log.Information("SMTP sessão encerrada em {Host}:{Port}", host, port);
            return;
        }

        // AUTH (implicit TLS channel on port 465)
        await SendLineAndValidateAsync(writer, reader, "AUTH LOGIN", "AUTH", 334, ct);
        await SendLineAndValidateAsync(writer, reader, Convert.ToBase64String(Encoding.ASCII.GetBytes(user)), "AUTH USER", 334, ct);
        await SendLineAndValidateAsync(writer, reader, Convert.ToBase64String(Encoding.ASCII.GetBytes(password)), "AUTH PASSWORD", 235, ct);
        Serilog.Log.Information("SMTP autenticado em {Host}:{Port}", host, port);

        // Envelope
        await SendLineAndValidateAsync(writer, reader, $"MAIL FROM:<{from}>", "MAIL FROM", 250, ct);
        await SendLineAndValidateAsync(writer, reader, $"RCPT TO:<{to}>", "RCPT TO", 250, 251, 252, ct);
        await SendLineAndValidateAsync(writer, reader, "DATA", "DATA", 354, ct);

        // MIME body
        await SendMimeBodyAsync(writer, from, to, subject, htmlBody, ct);
        await ValidateSmtpResponseAsync(reader, "BODY", 250, ct);
        Serilog.Log.Information("SMTP corpo aceito em {Host}:{Port}", host, port);

        await SendLineAndValidateAsync(writer, reader, "QUIT", "QUIT", 221, ct);
        Serilog.Log.Information("SMTP sessão encerrada em {Host}:{Port}", host, port);
    }

    /// <summary>
    /// Writes headers, a blank line, the base64 body and the lone dot that ends the DATA phase. The
    /// caller then reads the server's reply.
    /// </summary>
    private static async Task SendMimeBodyAsync(StreamWriter writer, string from, string to,
        string subject, string htmlBody, CancellationToken ct)
    {
        // The subject is written as is, with no header encoding.
        await writer.WriteLineAsync($"Subject: {subject}");
        await writer.WriteLineAsync($"From: {from}");
        await writer.WriteLineAsync($"To: {to}");
        await writer.WriteLineAsync("MIME-Version: 1.0");
        await writer.WriteLineAsync("Content-Type: text/html; charset=utf-8");
        await writer.WriteLineAsync("Content-Transfer-Encoding: base64");
        // The blank line separates the headers from the body.
        await writer.WriteLineAsync("");

        // The HTML is base64-encoded in 76-character lines. Reading back line by line rewrites each
        // line with the writer's newline.
        using var ms = new MemoryStream(Encoding.ASCII.GetBytes(
            Convert.ToBase64String(Encoding.UTF8.GetBytes(htmlBody), Base64FormattingOptions.InsertLineBreaks)));
        // Reading back line by line replaces the CRLF breaks inserted by base64 with the writer's
        // newline.
        using var bodyReader = new StreamReader(ms, Encoding.UTF8);
        string? bodyLine;
        while ((bodyLine = await bodyReader.ReadLineAsync(ct)) != null)
        {
            // A line starting with '.' gets a second dot, so the server does not mistake it for
            // the end marker.
            if (bodyLine.StartsWith('.'))
                bodyLine = "." + bodyLine;
            await writer.WriteLineAsync(bodyLine);
        }
        await writer.WriteLineAsync(".");
    }

    // ---- SMTP response handling ----

    private static async Task<SmtpResponse> ReadSmtpResponseAsync(StreamReader reader, CancellationToken ct)
    {
        // Reads one complete reply, which may span several lines; "250-a", "250-b", "250 c" are
        // read together and parsed as 250.
        var sb = new StringBuilder();
        string? line;
        while ((line = await reader.ReadLineAsync(ct)) != null)
        {
            sb.AppendLine(line);
            // A space in the fourth position marks the last line of a reply; a hyphen there means
            // more lines follow.
            if (line.Length >= 4 && line[3] == ' ')
                break;
            // A line shorter than four characters also ends the reply, so a malformed line cannot
            // stall reading.
            if (line.Length < 4) break;
        }
        // Trimming removes the final newline. An empty reply, for example after the stream ends,
        // parses to code 0.
        var raw = sb.ToString().TrimEnd();
        return new SmtpResponse(ParseSmtpCode(raw), raw);
    }

    /// <summary>
    /// Reads the first three characters, so "354 go ahead" gives 354 and "OK" gives 0.
    /// </summary>
    private static int ParseSmtpCode(string raw)
    {
        if (raw.Length >= 3 && int.TryParse(raw[..3], out var code) && code >= 100)
            return code;
        return 0;
    }

    /// <summary>
    /// Any code other than the single expected one throws SmtpProtocolException, naming the stage
    /// for the logs.
    /// </summary>
    private static async Task ValidateSmtpResponseAsync(StreamReader reader, string stage, int allowedCode, CancellationToken ct)
    {
        var response = await ReadSmtpResponseAsync(reader, ct);
        if (response.Code != allowedCode)
        {
            Serilog.Log.Warning("SMTP falhou na etapa {Stage}: código {Code} (esperado {Expected})", stage, response.Code, allowedCode);
            throw new SmtpProtocolException(stage, response.Code);
        }
        Serilog.Log.Debug("SMTP etapa {Stage} OK ({Code})", stage, response.Code);
    }

    /// <summary>
    /// Same check with three accepted codes, used for RCPT TO.
    /// </summary>
    private static async Task ValidateSmtpResponseAsync(StreamReader reader, string stage, int allowedCode1, int allowedCode2, int allowedCode3, CancellationToken ct)
    {
        var response = await ReadSmtpResponseAsync(reader, ct);
        if (response.Code != allowedCode1 && response.Code != allowedCode2 && response.Code != allowedCode3)
        {
            Serilog.Log.Warning("SMTP falhou na etapa {Stage}: código {Code} (esperado {Expected1}, {Expected2} ou {Expected3})", stage, response.Code, allowedCode1, allowedCode2, allowedCode3);
            throw new SmtpProtocolException(stage, response.Code);
        }
        Serilog.Log.Debug("SMTP etapa {Stage} OK ({Code})", stage, response.Code);
    }

    /// <summary>
    /// Writes one command and then requires the next reply to carry the expected code.
    /// </summary>
    private static async Task SendLineAndValidateAsync(StreamWriter writer, StreamReader reader,
        string line, string stage, int allowedCode, CancellationToken ct)
    {
        Serilog.Log.Debug("SMTP envio {Stage}", stage);
        await writer.WriteLineAsync(line);
        await ValidateSmtpResponseAsync(reader, stage, allowedCode, ct);
    }

    /// <summary>
    /// Three-code form of the same step, matching the three-code validation overload.
    /// </summary>
    private static async Task SendLineAndValidateAsync(StreamWriter writer, StreamReader reader,
        string line, string stage, int allowedCode1, int allowedCode2, int allowedCode3, CancellationToken ct)
    {
        Serilog.Log.Debug("SMTP envio {Stage}", stage);
        await writer.WriteLineAsync(line);
        await ValidateSmtpResponseAsync(reader, stage, allowedCode1, allowedCode2, allowedCode3, ct);
    }

    /// <summary>
    /// Settings copied by ReadEmailConfig, with Port already defaulted to 465 when the configured
    /// value is zero or less.
    /// </summary>
    private class EmailConfig
    {
        public string Host { get; set; } = string.Empty;
        public int Port { get; set; }
        public string User { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public string ApiUrl { get; set; } = string.Empty;
        public string ApiKey { get; set; } = string.Empty;
    }
}
