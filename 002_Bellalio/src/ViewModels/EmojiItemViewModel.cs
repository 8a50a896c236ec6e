/*
 * Holds one emoji entry for binding. The emoji text, name and optional image raise change
 * notifications, while Searchable is a plain property that does not.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows.Media.Imaging;
namespace Bellalio.ViewModels;
public partial class EmojiItemViewModel : ObservableObject
{
    [ObservableProperty]
    private string _emoji = string.Empty;

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private BitmapImage? _image;

    public string Searchable { get; set; } = string.Empty;
}
