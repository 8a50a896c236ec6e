/*
 * One bindable row of a per-day window, with start, end and message-limit values kept as unparsed
 * text for editing.
 */
using Bellalio.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Bellalio.ViewModels
{
    public partial class AgendamentoJanelaItem : ObservableObject
    {
        public int Dia { get; set; } = 1;

        /// <summary>
        /// Derived from Dia on each read; Dia raises no change notification.
        /// </summary>
        public string DiaTexto => AgendamentoJanela.NomeDia(Dia);

        [ObservableProperty]
        private bool _isAtivo;

        [ObservableProperty]
        private string _inicioText = string.Empty;

        [ObservableProperty]
        private string _fimText = string.Empty;

        [ObservableProperty]
        private string _maxMensagensText = string.Empty;

        [ObservableProperty]
        private bool _podeRemover;
    }
}
