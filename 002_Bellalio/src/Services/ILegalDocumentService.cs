namespace Bellalio.Services;

/// <summary>
/// Interface para carregamento de documentos jurídicos obrigatórios.
/// Os textos completos do Termo de Uso e Política de Privacidade são lidos
/// dos arquivos embutidos no aplicativo em tempo de execução.
/// Fonte central do conteudo textual usado pelas telas de Termos de Uso e Privacidade.
/// </summary>
public interface ILegalDocumentService
{
    /// <summary>
    /// Carrega o texto completo do Termo de Uso vigente.
    /// </summary>
    /// <returns>Texto integral dos termos ou null se o arquivo não for encontrado.</returns>
    string? LoadTermsOfUse();

    /// <summary>
    /// Carrega o texto completo da Política de Privacidade vigente.
    /// </summary>
    /// <returns>Texto integral da política ou null se o arquivo não for encontrado.</returns>
    string? LoadPrivacyPolicy();
}
