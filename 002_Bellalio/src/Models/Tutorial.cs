namespace Bellalio.Models;

/// <summary>
/// Um tutorial da tela de ajuda; Content é markdown simples.
/// </summary>
public class Tutorial
{
    public string Id { get; set; } = string.Empty;
    public string? Title { get; set; }
    public string IconPath { get; set; } = string.Empty;
    public int Order { get; set; }
    public string? Content { get; set; }
}
