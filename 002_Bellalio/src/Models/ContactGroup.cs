using CommunityToolkit.Mvvm.ComponentModel;

namespace Bellalio.Models;

/// <summary>
/// Grupo de listas de contatos (tabela grupo).
/// </summary>
public partial class ContactGroup : ObservableObject
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;

    [ObservableProperty]
    private bool _isSelected;
}
