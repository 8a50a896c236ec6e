using Bellalio.Models;

namespace Bellalio.Services;

/// <summary>
/// Acesso ao catalogo oficial de emojis do Unicode (Emoji Data).
/// O parse do .txt e o cache em memoria ocorrem no service; a view
/// materializa ImageSource apenas para os itens visiveis via virtualizacao.
/// </summary>
public interface IEmojiCatalogService
{
    /// <summary>
    /// This returns the same full catalog that SearchAsync gives for an empty or blank query.
    /// </summary>
    Task<IReadOnlyList<EmojiEntry>> GetAllAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Filtra o catalogo por nome, keywords, codigo ou emoji.
    /// Query vazia ou apenas espacos retorna o catalogo completo.
    /// </summary>
    Task<IReadOnlyList<EmojiEntry>> SearchAsync(string? query, CancellationToken cancellationToken = default);
}
