/*
 * Describes one package file by relative path, size and SHA-256 hash.
 */
namespace Bellalio.update.Models;

public sealed class PackageFileInfo
{
    public required string RelativePath { get; init; }
    public long Size { get; init; }
    public string Sha256 { get; init; }
}
