using Bellalio.Models;

namespace Bellalio.ViewModels
{
    /// <summary>
    /// Item da lista de seleção de instâncias com checkbox (usado nas abas Enviar e Agendar).
    /// </summary>
    public partial class InstanceSelectionItem : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        /// <summary>
        /// The generated IsSelected property raises change notification when the checkbox is ticked
        /// or cleared.
        /// </summary>
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private bool _isSelected;

        /// <summary>
        /// Name reads Server.Name on each access, but this item raises no notification when it
        /// changes.
        /// </summary>
        public ServerInstanceViewModel Server { get; }

        public InstanceSelectionItem(ServerInstanceViewModel server)
        {
            Server = server;
        }

        // Proxy properties
        public string Name => Server.Name;
    }
}
