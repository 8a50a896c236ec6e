using CommunityToolkit.Mvvm.ComponentModel;

namespace Bellalio.Models;

/// <summary>
/// Lista de contatos (tabela listaNome); Id é o ListaNomeId em texto e GroupId é "" sem grupo.
/// </summary>
public partial class ContactList : ObservableObject
{
    public string Id { get; set; } = string.Empty;
    public int ListaNomeId { get; set; }
    public int AssinaturaId { get; set; }
    public string GroupId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string GroupName { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }

    [ObservableProperty]
    private bool _isSelected;
}
