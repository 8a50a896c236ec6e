using CommunityToolkit.Mvvm.ComponentModel;

namespace Bellalio.ViewModels;

// SKELETON (lead's baseline): members callers use; issue 7 fills in the behaviour.
public partial class ConnectionsViewModel : ObservableObject
{
}
