namespace Bellalio.Models;

/// <summary>
/// Dados do perfil da conta (conta + município) exibidos na tela de perfil.
/// </summary>
public class AccountProfileData
{
    public int Id { get; set; }
    public string Cnpj { get; set; } = string.Empty;
    public string? RazaoSocial { get; set; }
    public string NomeFantasia { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Fone { get; set; } = string.Empty;
    public int? MunicipioId { get; set; }
    public string? MunicipioNome { get; set; }
    public string? UfSigla { get; set; }
}
