namespace Bellalio.Models;

/// <summary>
/// DTO leve para transferência de dados de planos para o agente de envio.
/// </summary>
public class PlanData
{
    public int Id { get; set; }
    public string Nome { get; set; } = string.Empty;
    public string? Descricao { get; set; }
    public decimal? Valor { get; set; }
    public int LimiteEnvio { get; set; }
    /// <summary>
    /// Availability is a string flag that defaults to "S", not a bool.
    /// </summary>
    public string Disponivel { get; set; } = "S";
}
