namespace Bellalio.Services;

/// <summary>
/// Fonte central do conteudo textual usado pelas telas de Termos de Uso e Privacidade.
/// Junta o modelo de base com o override editavel pelo dono via F8 > Termos de Uso.
/// </summary>
public interface ILegalDocumentService
{
    /// <summary>
    /// Le <c>data/termos_de_uso.dat</c> (decifrado) se existir; caso contrario retorna o
    /// modelo default embutido. Nunca lanca por arquivo ausente; corrompido cai no default
    /// com log de <see cref="InstanceOwnershipException"/> ou <see cref="InvalidOperationException"/>.
    /// </summary>
    string LoadTermsOfUse();

    /// <summary>
    /// Le <c>data/privacidade.dat</c> (decifrado) se existir; caso contrario retorna o
    /// modelo default embutido. Mesma regra de fallback de <see cref="LoadTermsOfUse"/>.
    /// </summary>
    string LoadPrivacyPolicy();
}
