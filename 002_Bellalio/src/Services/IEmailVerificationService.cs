namespace Bellalio.Services;

/// <summary>
/// Abstracao para o servico de verificacao de e-mail usado pelo wizard de cadastro.
/// </summary>
public interface IEmailVerificationService
{
    /// <summary>
    /// Gera um novo codigo de 6 digitos, armazena em memoria com expiracao de 15 min
    /// e envia para o endereco informado via Brevo.
    /// </summary>
    Task SendCodeAsync(string email, CancellationToken ct = default);

    /// <summary>
    /// Valida o codigo informado. Apos <see cref="EmailVerificationService.MaxAttempts"/> tentativas
    /// incorretas, o codigo atual e invalidado e uma excecao e lancada.
    /// </summary>
    bool VerifyCode(string code);

    /// <summary>
    /// Retorna o codigo atual em memoria (sem validar expiracao).
    /// Usado pelo modo DEV para exibir o codigo sem enviar e-mail fisicamente.
    /// </summary>
    string GetCurrentCode();

    /// <summary>
    /// Limpa o estado em memoria (codigo, destinatario, expiracao e tentativas).
    /// Chamado pelo VM ao cancelar o wizard ou ao avancar para a proxima etapa.
    /// </summary>
    void Clear();
}
