namespace Bellalio.Services;

/// <summary>
/// Abstracao para o servico de verificacao de WhatsApp via codigo de 6 digitos.
/// O codigo e entregue por WhatsApp (Bellalio direto), nao por e-mail.
/// </summary>
public interface IWhatsAppVerificationService
{
    /// <summary>
    /// Gera um novo codigo de 6 digitos, armazena em memoria com expiracao de 15 min
    /// e envia via Bellalio direto para o numero de WhatsApp informado.
    /// Aceita excludeCode para garantir que o codigo nao se repita com o e-mail.
    /// </summary>
    Task SendCodeAsync(string phone, string? excludeCode = null, CancellationToken ct = default);

    /// <summary>
    /// Valida o codigo informado. Mesmas regras de tentativa do IEmailVerificationService:
    /// apos 5 tentativas incorretas o codigo e invalidado.
    /// </summary>
    bool VerifyCode(string code);

    /// <summary>
    /// Limpa o estado em memoria (codigo, telefone, expiracao e tentativas).
    /// Chamado pelo VM ao cancelar o wizard ou ao avancar para a proxima etapa.
    /// </summary>
    void Clear();
}
