namespace Bellalio.Models;

/// <summary>
/// Bloco simples renderizado no modal do tutorial.
/// </summary>
public class TutorialBlock
{
    /// <summary>
    /// A block whose type is never set renders as "Paragraph".
    /// </summary>
    public string Type { get; set; } = "Paragraph";
    /// <summary>
    /// Defaults to empty, never null.
    /// </summary>
    public string Text { get; set; } = string.Empty;
}
