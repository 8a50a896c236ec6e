using CommunityToolkit.Mvvm.ComponentModel;

namespace Bellalio.Models;

/// <summary>
/// Contato de uma lista (tabela lista).
/// </summary>
public partial class Contact : ObservableObject
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public string? Ddd { get; set; }
    public int? DddId { get; set; }
    public string? Group { get; set; }
    public int? GroupId { get; set; }
    public string? List { get; set; }
    public int? ListaNomeId { get; set; }
    public ContactStatus Status { get; set; }
    public string? Parm1 { get; set; }
    public string? Parm2 { get; set; }
    public string? Parm3 { get; set; }
    public string? Parm4 { get; set; }
    public string? Parm5 { get; set; }
    public string? Notes { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? LastModifiedAt { get; set; }
    public DateTime? LastSentAt { get; set; }

    [ObservableProperty]
    private bool _isSelected;

    public Contact Clone() => (Contact)MemberwiseClone();
}
