/*
 * Sends a six-digit verification code over a WhatsApp HTTP API and checks codes typed back. The
 * API URL and token are read from a MySQL table on each send. The code is generated and stored in
 * this instance before the request goes out, so a later VerifyCode on the same instance checks
 * against it. A new send replaces any earlier code.
 */
using Bellalio.Models;
using MySqlConnector;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace Bellalio.Services
{
    public class WhatsAppVerificationService : IWhatsAppVerificationService
    {
        /// <summary>
        /// One client shared by all instances, so connections are reused. Each request may take at
        /// most 30 seconds.
        /// </summary>
        private static readonly HttpClient Http = new()
        {
            Timeout = TimeSpan.FromSeconds(30)
        };

        /// <summary>
        /// Holds only the latest code for this instance. It is replaced by each send and set to
        /// null by Clear or by too many attempts.
        /// </summary>
        private VerificationCode? _currentCode;
        private readonly IActionLogService _actionLog;

        public WhatsAppVerificationService(IActionLogService actionLogService)
        {
            _actionLog = actionLogService;
        }

        public async Task SendCodeAsync(string phone, string? excludeCode = null, CancellationToken ct = default)
        {
            using var timer = _actionLog.BeginAction("SendWhatsAppCode", nameof(WhatsAppVerificationService));
            try
            {
                // Excluding both the caller's code and the current one means a resend never
                // repeats either.
                var code = GenerateCode(excludeCode, _currentCode?.Code);
                _currentCode = new VerificationCode
                {
                    Code = code,
                    CreatedAt = DateTime.UtcNow,
                    ExpiresAt = DateTime.UtcNow.AddMinutes(10)
                };

                // A missing config row, an empty connection string or a database error all come
                // back as null and turn into this exception.
                var config = await GetApiConfigAsync(ct)
                    ?? throw new InvalidOperationException("Configuração da API WhatsApp não encontrada no banco de dados.");

                var digits = new string(phone.Where(char.IsDigit).ToArray());
                // A national number (area code + subscriber) has at most 11 digits, so it lacks the
                // country code even when its area code is 55.
                if (!digits.StartsWith("55") || digits.Length <= 11) digits = "55" + digits;
                var remoteJid = digits + "@s.whatsapp.net";

                // "123456" is shown as "123.456". GenerateCode always pads to six digits, so both
                // substrings exist.
                var formattedCode = code.Substring(0, 3) + "." + code.Substring(3);
                var text = $"Olá,\n\nSeja bem vindo!\n\n*Bellalio Manager*.\n\nCódigo de validação: *{formattedCode}*\n\n_https://empresa.example_";

                var payload = JsonSerializer.Serialize(new { number = remoteJid, text });
                using var request = new HttpRequestMessage(HttpMethod.Post, config.Url);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", config.Token);
                request.Content = new StringContent(payload, Encoding.UTF8, "application/json");
                using var response = await Http.SendAsync(request, ct);
                // A non-success status throws. The catch below logs it and rethrows, but
                // _currentCode has already been replaced by then.
                response.EnsureSuccessStatusCode();

                timer.Complete();
                Log.Information("Código de WhatsApp enviado para {Phone}", Helpers.LogSanitizer.SanitizePhone(phone));
            }
            catch (Exception ex)
            {
                timer.Fail(ex);
                Log.Error(ex, "Erro ao enviar código de WhatsApp");
                throw;
            }
        }

        /// <summary>
        /// The attempt counter rises before the check, so the sixth call discards the code and
        /// fails even if the value is right. A successful check marks the code used.
        /// </summary>
        public bool VerifyCode(string code)
        {
            if (_currentCode == null) return false;
            _currentCode.Attempts++;
            if (_currentCode.Attempts > 5) { _currentCode = null; return false; }
            if (_currentCode.IsValid(code)) { _currentCode.IsUsed = true; return true; }
            return false;
        }

        public void Clear() => _currentCode = null;

        private static string GenerateCode(params string?[] excludeCodes)
        {
            string code;
            do
            {
                // Four random bytes become an Int32. Its absolute value modulo 1,000,000 is
                // zero-padded, so 42 becomes "000042".
                code = (Math.Abs(BitConverter.ToInt32(RandomNumberGenerator.GetBytes(4), 0)) % 1000000).ToString("D6");
            } while (excludeCodes.Any(c => c == code));
            return code;
        }

        private class WhatsAppApiConfig
        {
            public string Url { get; set; } = string.Empty;
            public string Token { get; set; } = string.Empty;
        }

        /// <summary>
        /// Opens a fresh connection per call and reads only the first row returned. Errors are
        /// logged and reported as null rather than thrown.
        /// </summary>
        private static async Task<WhatsAppApiConfig?> GetApiConfigAsync(CancellationToken ct)
        {
            try
            {
                var connectionString = DbConnectionFactory.BuildConnectionString();
                if (string.IsNullOrWhiteSpace(connectionString))
                    return null;

                await using var connection = new MySqlConnection(connectionString);
                await connection.OpenAsync(ct);

                await using var command = new MySqlCommand("SELECT url, token FROM apiWhatsApp LIMIT 1", connection);
                await using var reader = await command.ExecuteReaderAsync(ct);
                if (await reader.ReadAsync(ct))
                {
                    return new WhatsAppApiConfig
                    {
                        Url = reader.GetString("url"),
                        Token = reader.GetString("token")
                    };
                }
                return null;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Erro ao buscar configuração da API WhatsApp");
                return null;
            }
        }

    }
}
