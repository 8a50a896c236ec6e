using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Bellalio.Models;

/// <summary>
/// Parâmetros configuráveis de envio de mensagens em massa.
/// </summary>
public class SendingParameters : INotifyPropertyChanged
{
    #region Campos

    /// <summary>
    /// The defaults give a random 45–75 s pause, at most 20 messages, 2 retries and a 08:30–17:00
    /// send window.
    /// </summary>
    private SendingProfile _profile = SendingProfile.Custom;
    private int _minIntervalSeconds = 45;
    private int _maxIntervalSeconds = 75;
    private int _maxMessages = 20;
    private TimeSpan _allowedStartTime = new(8, 30, 0);
    private TimeSpan _allowedEndTime = new(17, 0, 0);
    private int _maxRetries = 2;
    private ErrorAction _errorAction;
    private int _autoPauseAfter;
    private bool _sendOnlyToValid = true;
    private bool _ignoreDuplicates = true;
    private int _tempoMedioSegundos;
    private List<AgendamentoJanela> _janelas = new();

    #endregion

    #region Propriedades

    /// <summary>
    /// Perfil operacional selecionado.
    /// </summary>
    public SendingProfile Profile
    {
        get => _profile;
        // Each setter raises PropertyChanged only when the value actually changes, so re-assigning
        // the same value never refreshes bindings.
        set { if (_profile != value) { _profile = value; OnPropertyChanged(); } }
    }

    /// <summary>
    /// Intervalo mínimo entre envios, em segundos.
    /// </summary>
    public int MinIntervalSeconds
    {
        get => _minIntervalSeconds;
        set { if (_minIntervalSeconds != value) { _minIntervalSeconds = value; OnPropertyChanged(); } }
    }

    /// <summary>
    /// Intervalo máximo entre envios, em segundos.
    /// </summary>
    public int MaxIntervalSeconds
    {
        get => _maxIntervalSeconds;
        set { if (_maxIntervalSeconds != value) { _maxIntervalSeconds = value; OnPropertyChanged(); } }
    }

    /// <summary>
    /// Quantidade máxima de mensagens.
    /// </summary>
    public int MaxMessages
    {
        get => _maxMessages;
        set { if (_maxMessages != value) { _maxMessages = value; OnPropertyChanged(); } }
    }

    /// <summary>
    /// Horário de início de envio.
    /// </summary>
    public TimeSpan AllowedStartTime
    {
        get => _allowedStartTime;
        set { if (_allowedStartTime != value) { _allowedStartTime = value; OnPropertyChanged(); } }
    }

    /// <summary>
    /// Horário de término de envio.
    /// </summary>
    public TimeSpan AllowedEndTime
    {
        get => _allowedEndTime;
        set { if (_allowedEndTime != value) { _allowedEndTime = value; OnPropertyChanged(); } }
    }

    /// <summary>
    /// Número máximo de tentativas em caso de falha de envio.
    /// </summary>
    public int MaxRetries
    {
        get => _maxRetries;
        set { if (_maxRetries != value) { _maxRetries = value; OnPropertyChanged(); } }
    }

    /// <summary>
    /// Ação ao encontrar erro durante envio.
    /// </summary>
    public ErrorAction ErrorAction
    {
        get => _errorAction;
        set { if (_errorAction != value) { _errorAction = value; OnPropertyChanged(); } }
    }

    /// <summary>
    /// Pausar automaticamente após x envios (0 = desativado).
    /// </summary>
    public int AutoPauseAfter
    {
        get => _autoPauseAfter;
        set { if (_autoPauseAfter != value) { _autoPauseAfter = value; OnPropertyChanged(); } }
    }

    /// <summary>
    /// Enviar somente para contatos com status "Válido".
    /// </summary>
    public bool SendOnlyToValid
    {
        get => _sendOnlyToValid;
        set { if (_sendOnlyToValid != value) { _sendOnlyToValid = value; OnPropertyChanged(); } }
    }

    /// <summary>
    /// Ignorar números duplicados em todo o lote.
    /// </summary>
    public bool IgnoreDuplicates
    {
        get => _ignoreDuplicates;
        set { if (_ignoreDuplicates != value) { _ignoreDuplicates = value; OnPropertyChanged(); } }
    }

    /// <summary>
    /// Tempo medio desejado por mensagem, em segundos.
    /// Quando maior que zero, o intervalo entre envios varia em torno desse valor.
    /// </summary>
    public int TempoMedioSegundos
    {
        get => _tempoMedioSegundos;
        set { if (_tempoMedioSegundos != value) { _tempoMedioSegundos = value; OnPropertyChanged(); } }
    }

    /// <summary>
    /// Janelas de horario de envio.
    /// </summary>
    public List<AgendamentoJanela> Janelas
    {
        get => _janelas;
        // A null list is replaced by an empty one, so Janelas is never null. This setter always
        // notifies, but adding to or removing from the list in place raises nothing.
        set { _janelas = value ?? new List<AgendamentoJanela>(); OnPropertyChanged(); }
    }

    #endregion

    #region Métodos

    /// <summary>
    /// Calcula um intervalo aproximado para uma janela com controle de velocidade,
    /// distribuindo as mensagens pela duração da janela ou pelo tempo médio
    /// configurado, com variação de 20% para mais ou para menos.
    /// </summary>
    public (int Min, int Max) IntervaloParaJanela(AgendamentoJanela? janela)
    {
        // Precedence is an active window with a positive message cap first, then
        // TempoMedioSegundos, then the fixed Min/Max pair. An inactive or capless window falls
        // through.
        if (janela != null && janela.MaxMensagens > 0 && janela.IsAtiva)
        {
            // Spreads the window evenly. For example, 3600 s and 60 messages give base 60 and a
            // range of 48–72 s. Math.Max(1) covers windows shorter than their message count.
            // Math.Round rounds halves to even, so 2.5 becomes 2.
            var baseSeconds = Math.Max(1, (int)Math.Round(janela.DuracaoSegundos / (double)janela.MaxMensagens));
            var min = Math.Max(1, (int)Math.Floor(baseSeconds * 0.80));
            // Max is never below min. Base 1 gives floor 0.8 = 0, raised to 1, and ceil 1.2 = 2,
            // so the range is 1–2 s.
            var max = Math.Max(min, (int)Math.Ceiling(baseSeconds * 1.20));
            return (min, max);
        }

        if (TempoMedioSegundos > 0)
        {
            var media = Math.Max(1, TempoMedioSegundos);
            // A 10 s average gives 8–12 s.
            var min = Math.Max(1, (int)Math.Floor(media * 0.80));
            var max = Math.Max(min, (int)Math.Ceiling(media * 1.20));
            return (min, max);
        }

        // A negative minimum is clamped to 0, and the maximum is never below the minimum. For
        // example, min 90 and max 60 give (90, 90).
        return (Math.Max(0, MinIntervalSeconds), Math.Max(MinIntervalSeconds, MaxIntervalSeconds));
    }

    /// <summary>
    /// Clona a instância atual.
    /// </summary>
    public SendingParameters Clone()
    {
        // The copy gets a new window list built from each window's own Clone, so adding or
        // removing windows on the copy leaves the source list untouched.
        return new SendingParameters
        {
            Profile = Profile,
            MinIntervalSeconds = MinIntervalSeconds,
            MaxIntervalSeconds = MaxIntervalSeconds,
            MaxMessages = MaxMessages,
            AllowedStartTime = AllowedStartTime,
            AllowedEndTime = AllowedEndTime,
            MaxRetries = MaxRetries,
            ErrorAction = ErrorAction,
            AutoPauseAfter = AutoPauseAfter,
            SendOnlyToValid = SendOnlyToValid,
            IgnoreDuplicates = IgnoreDuplicates,
            TempoMedioSegundos = TempoMedioSegundos,
            Janelas = Janelas.Select(j => j.Clone()).ToList()
        };
    }

    /// <summary>
    /// Copia os valores de outra instância.
    /// </summary>
    public void CopyFrom(SendingParameters source)
    {
        // source must not be null. Each assignment goes through the setter, so a notification is
        // raised for every changed property, and Janelas always notifies.
        Profile = source.Profile;
        MinIntervalSeconds = source.MinIntervalSeconds;
        MaxIntervalSeconds = source.MaxIntervalSeconds;
        MaxMessages = source.MaxMessages;
        AllowedStartTime = source.AllowedStartTime;
        AllowedEndTime = source.AllowedEndTime;
        MaxRetries = source.MaxRetries;
        ErrorAction = source.ErrorAction;
        AutoPauseAfter = source.AutoPauseAfter;
        SendOnlyToValid = source.SendOnlyToValid;
        IgnoreDuplicates = source.IgnoreDuplicates;
        TempoMedioSegundos = source.TempoMedioSegundos;
        Janelas = source.Janelas.Select(j => j.Clone()).ToList();
    }

    #endregion

    #region Eventos

    /// <summary>
    /// Notifica alterações nas propriedades.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        // The null-conditional skips the call when nothing is subscribed.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    #endregion
}
