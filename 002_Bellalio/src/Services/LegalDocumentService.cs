using System.Reflection;
using Serilog;

namespace Bellalio.Services;

/// <summary>
/// Implementação de carregamento de documentos jurídicos obrigatórios.
/// Lê os textos dos recursos embutidos no assembly, garantindo que sejam sempre
/// acessíveis independentemente do layout de diretórios do usuário.
/// </summary>
public class LegalDocumentService : ILegalDocumentService
{
    /// <summary>
    /// A manifest name is the default namespace plus the folder path and file name, joined by dots.
    /// Moving or renaming the files changes the name, and loading then returns null.
    /// </summary>
    private const string TermsResourceName = "Bellalio.Config.termo-uso.txt";
    private const string PrivacyResourceName = "Bellalio.Config.politica-privacidade.txt";

    /// <summary>
    /// Carrega o texto completo do Termo de Uso vigente.
    /// </summary>
    public string? LoadTermsOfUse()
    {
        return LoadEmbeddedResource(TermsResourceName);
    }

    /// <summary>
    /// Carrega o texto completo da Política de Privacidade vigente.
    /// </summary>
    public string? LoadPrivacyPolicy()
    {
        return LoadEmbeddedResource(PrivacyResourceName);
    }

    /// <summary>
    /// Never throws. A missing resource or a read error is logged and yields null.
    /// </summary>
    private static string? LoadEmbeddedResource(string resourceName)
    {
        try
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
            if (stream == null)
            {
                Log.Warning("Recurso embutido não encontrado: {ResourceName}", resourceName);
                return null;
            }

            using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
            return reader.ReadToEnd();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Erro ao ler recurso embutido {ResourceName}", resourceName);
            return null;
        }
    }
}
