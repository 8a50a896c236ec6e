/*
 * Mirrors an Agendamento model into observable text and status properties for one card in the
 * scheduling grid. The constructor and Refresh both swap in the model and call SyncFromModel,
 * which copies the display fields and re-announces the Can* flags. AtualizarProgresso is fed
 * separately by progress updates: it formats "processed/total" and a countdown, and hands off to
 * MarcarParado when the card is stopped or unavailable. The countdown resets to a dash in those
 * states, while the progress text keeps its last value.
 */
using Bellalio.Models;
using Bellalio.Services;

namespace Bellalio.ViewModels
{
    /// <summary>
    /// Card exibido no grid de agendamentos.
    /// </summary>
    public partial class AgendamentoCardItem : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        /// <summary>
        /// Status drives CanIniciar, CanParar and CanEditar, which SyncFromModel must notify by
        /// hand.
        /// </summary>
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private AgendamentoStatus _status;

        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private bool _isIndisponivel;

        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private bool _isSelected;

        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private string _instanciasTexto = string.Empty;

        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private string _campanhaTexto = string.Empty;

        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private string _listaTexto = string.Empty;

        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private string _statusTexto = string.Empty;

        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private string _countdownTexto = "—";

        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private string _progressoTexto = "—";

        public AgendamentoCardItem(Agendamento agendamento)
        {
            Agendamento = agendamento;
            SyncFromModel();
        }

        public Agendamento Agendamento { get; private set; }

        public bool CanIniciar => Status == AgendamentoStatus.Parado;
        /// <summary>
        /// Indisponivel matches none of the start, stop or edit rules, so an unavailable card
        /// offers none of those actions.
        /// </summary>
        public bool CanParar => Status is AgendamentoStatus.Ativo or AgendamentoStatus.Executando or AgendamentoStatus.PausadoCota or AgendamentoStatus.Pausado;
        public bool CanEditar => Status == AgendamentoStatus.Parado;

        /// <summary>Lista pode ser auditada inclusive após o término.</summary>
        public bool CanVerLista => true;

        public void Refresh(Agendamento agendamento)
        {
            Agendamento = agendamento;
            SyncFromModel();
        }

        public void AtualizarProgresso(AgendamentoProgresso progresso)
        {
            // Progress arriving for a stopped or unavailable card only clears the countdown, so
            // the progress text stays frozen at its last value.
            if (Status == AgendamentoStatus.Parado || Status == AgendamentoStatus.Indisponivel)
            {
                MarcarParado();
                return;
            }

            // Mostramos "processadas/total".
            ProgressoTexto = progresso.Total > 0
                ? $"( {progresso.Processadas}/{progresso.Total} )"
                : "—";

            if (progresso.ProximoEnvioEm is { } proximo)
            {
                var duracao = proximo - DateTime.Now;
                string tempo = Agendamento.FormatarCountdown(duracao);
                // Example: Processadas 50 of Total 50 inside the window shows "Próxima janela em"
                // because this run is done; Total 0 never counts as complete.
                bool execucaoConcluida = progresso.Total > 0 && progresso.Processadas >= progresso.Total;

                CountdownTexto = progresso.DentroDaJanela && !execucaoConcluida
                    ? "Próximo envio em " + tempo
                    : "Próxima janela em " + tempo;
            }
            else
            {
                // With no next send time, being inside the window means sending is happening right
                // now.
                CountdownTexto = progresso.DentroDaJanela ? "Envio em andamento" : "—";
            }
        }

        public void MarcarParado()
        {
            CountdownTexto = "—";
            // Manter ProgressoTexto com o último valor.
        }

        private void SyncFromModel()
        {
            InstanciasTexto = Agendamento.InstanciasDisplay;
            CampanhaTexto = Agendamento.CampanhaNome;
            ListaTexto = Agendamento.ListaDisplay;
            Status = Agendamento.Status;
            StatusTexto = Agendamento.StatusTexto;
            IsIndisponivel = Agendamento.Status == AgendamentoStatus.Indisponivel;

            // Other statuses keep their countdown until the next progress update replaces it.
            if (Status == AgendamentoStatus.Parado || Status == AgendamentoStatus.Indisponivel)
            {
                CountdownTexto = "—";
            }

            // These properties are computed, so the generated setter for Status does not notify
            // them; without these calls, bound buttons would keep stale enabled states.
            OnPropertyChanged(nameof(CanIniciar));
            OnPropertyChanged(nameof(CanParar));
            OnPropertyChanged(nameof(CanEditar));
            OnPropertyChanged(nameof(CanVerLista));
        }
    }
}
