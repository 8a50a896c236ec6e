/*
 * Catalog item built by the EmojiCatalogService loader; all four properties must be set at
 * initialization.
 */
namespace Bellalio.Services;

public sealed class EmojiEntry
{
    public required string Emoji { get; init; }
    public required string Name { get; init; }
    public required string Keywords { get; init; }
    public required string AssetPath { get; init; }
}
