/*
 * Describes one sending schedule: its ids, the selected instances, weekly time windows, an average
 * send interval and a status, plus names kept only for grid display. Instances round-trip as JSON.
 * Windows are written as "dia,inicio,fim,max" chunks joined by ';' and read back from that form or
 * from JSON. Each window covers [Inicio, Fim) on a Monday=1..Sunday=7 day. FindJanelaCorrente and
 * FindProximaJanela locate the window containing or following a moment. CalcularTempoMedio and
 * IntervaloAleatorioParaTempoMedio turn window lengths and message targets into a randomized send
 * interval.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Serilog;

namespace Bellalio.Models
{
    public class Agendamento
    {
        public int Id { get; set; }
        public int ContaId { get; set; }
        public int AssinaturaId { get; set; }
        public int CampanhaId { get; set; }
        public int ListaNomeId { get; set; }
        /// <summary>Lista de instâncias selecionadas.</summary>
        public List<AgendamentoInstancia> Instancias { get; set; } = new();
        /// <summary>Janelas de horário (ex.: segunda 08:00-12:00).</summary>
        public List<AgendamentoJanela> Janelas { get; set; } = new();
        public int TempoMedioSegundos { get; set; }
        public AgendamentoStatus Status { get; set; }
        public DateTime CreateAt { get; set; }
        public DateTime UpdateAt { get; set; }

        // Campos auxiliares para exibição no grid (não persistidos).
        public string CampanhaNome { get; set; } = string.Empty;
        public string ListaNome { get; set; } = string.Empty;
        /// <summary>Nome do grupo ao qual pertence a lista de nomes (denormalizado p/ grid).</summary>
        public string GrupoNome { get; set; } = string.Empty;
        /// <summary>
        /// Each instance is shown by Name, or by InstanceId when Name is blank. An empty list shows
        /// an em dash, and two instances named "A" and "B" show "A - B".
        /// </summary>
        public string InstanciasDisplay =>
            Instancias.Count == 0 ? "—" :
            string.Join(" - ", Instancias.Select(i => string.IsNullOrWhiteSpace(i.Name) ? i.InstanceId : i.Name));
        /// <summary>
        /// With only a group "G" this gives "G", with only a list "L" it gives "L", and with both
        /// it gives "G - L". When both are blank it returns the blank ListaNome.
        /// </summary>
        public string ListaDisplay =>
            string.IsNullOrWhiteSpace(GrupoNome) ? ListaNome :
            string.IsNullOrWhiteSpace(ListaNome) ? GrupoNome :
            $"{GrupoNome} - {ListaNome}";

        /// <summary>
        /// Any status other than the three named ones, including undefined numeric values, displays
        /// as "Parado".
        /// </summary>
        public string StatusTexto => Status switch
        {
            AgendamentoStatus.Ativo => "Ativo",
            AgendamentoStatus.Pausado => "Pausado",
            AgendamentoStatus.Indisponivel => "Indisponível",
            _ => "Parado"
        };

        /// <summary>
        /// Used for both reading and writing instances and JSON windows, so property names are
        /// expected in camelCase. Null properties are left out when writing.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        public string SerializeInstancias() => JsonSerializer.Serialize(Instancias, JsonOptions);

        /// <summary>
        /// A blank payload, a JSON null literal or malformed JSON all leave an empty instance list
        /// instead of throwing.
        /// </summary>
        public void DeserializeInstancias(string? json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                Instancias = new List<AgendamentoInstancia>();
                return;
            }
            try
            {
                Instancias = JsonSerializer.Deserialize<List<AgendamentoInstancia>>(json, JsonOptions) ?? new();
            }
            catch
            {
                Instancias = new List<AgendamentoInstancia>();
            }
        }

        // === Janelas ===
        // Formato:
        //   "2,08:00,12:00,0;5,13:00,18:00,0"  →  dia,inicio,fim,max separados por ','
        //   entre janelas o separador é ';'
        // Dia segue Monday=1..Sunday=7.
        // JSON também é aceito.

        public string SerializeJanelas() =>
            string.Join(";", Janelas.Select(j => string.Join(",",
                j.Dia,
                AgendamentoJanela.FormatHora(j.Inicio),
                AgendamentoJanela.FormatHora(j.Fim),
                j.MaxMensagens)));

        /// <summary>
        /// Tries CSV first for anything not starting with '['. If CSV parsing throws, it falls
        /// through to JSON. JSON is read as the string-time DTO first, then as plain windows when
        /// that gives nothing. A JSON error leaves no windows.
        /// </summary>
        public void DeserializeJanelas(string? payload)
        {
            if (string.IsNullOrWhiteSpace(payload))
            {
                Janelas = new List<AgendamentoJanela>();
                return;
            }
            payload = payload.Trim();

            // CSV: qualquer payload que não começa com '['.
            if (!payload.StartsWith('['))
            {
                try
                {
                    var csvResult = new List<AgendamentoJanela>();
                    // Empty chunks are dropped, so a trailing ';' as in "2,08:00,12:00,0;" still
                    // yields one window.
                    foreach (var chunk in payload.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    {
                        var parts = chunk.Split(',', StringSplitOptions.TrimEntries);
                        // Chunks with fewer than three fields are skipped silently rather than
                        // failing the whole payload.
                        if (parts.Length < 3) continue;
                        // A non-numeric day throws, which abandons every chunk parsed so far. The
                        // JSON attempt below then also fails on non-JSON text, so the result is no
                        // windows.
                        var dia = int.Parse(parts[0]);
                        // ParseHora never throws, so an unreadable time becomes 00:00 instead of
                        // rejecting the chunk.
                        var inicio = AgendamentoJanela.ParseHora(parts[1]);
                        var fim = AgendamentoJanela.ParseHora(parts[2]);
                        var max = 0;
                        // TryParse yields 0 on failure, so "2,08:00,12:00" and "2,08:00,12:00,x"
                        // both get MaxMensagens 0. Negative values are clamped to 0 next.
                        if (parts.Length >= 4) int.TryParse(parts[3], out max);
                        if (max < 0) max = 0;
                        csvResult.Add(new AgendamentoJanela { Dia = dia, Inicio = inicio, Fim = fim, MaxMensagens = max });
                    }
                    Janelas = csvResult;
                    return;
                }
                catch
                {
                    // se falhar o parsing CSV, tenta o JSON abaixo
                }
            }

            // JSON. Aceita tanto JSON com strings "HH:mm" quanto com TimeSpan.
            try
            {
                // Times arrive here as strings, either "HH:mm" or "HH:mm:ss", and ToJanela
                // converts them with ParseHora.
                var dto = JsonSerializer.Deserialize<List<AgendamentoJanelaDto>>(payload, JsonOptions);
                if (dto is not null && dto.Count > 0)
                {
                    Janelas = dto.Select(d => d.ToJanela()).ToList();
                    return;
                }
                var plain = JsonSerializer.Deserialize<List<AgendamentoJanela>>(payload, JsonOptions);
                Janelas = plain ?? new();
            }
            catch (Exception)
            {
                Janelas = new List<AgendamentoJanela>();
            }
        }

        public AgendamentoJanela? FindJanelaCorrente(DateTime now)
        {
            // DayOfWeek numbers Sunday as 0, so it is remapped to 7. Monday..Saturday keep 1..6,
            // matching Dia.
            var diaNow = now.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)now.DayOfWeek;
            var hora = now.TimeOfDay;
            // The start is inclusive and the end exclusive, so at exactly 12:00 a 08:00-12:00
            // window no longer matches. A window whose Fim is not after Inicio never matches. If
            // windows overlap, the first in list order wins.
            return Janelas.FirstOrDefault(j => j.IsAtiva && j.Dia == diaNow && hora >= j.Inicio && hora < j.Fim);
        }

        public bool IsDentroDeJanela(DateTime now) => FindJanelaCorrente(now) is not null;

        /// <summary>
        /// Próxima janela que ainda não começou. Retorna janela + DateTime do seu disparo.
        /// </summary>
        public (AgendamentoJanela Janela, DateTime Quando)? FindProximaJanela(DateTime now)
        {
            // Checking offsets 0..7 reaches the same weekday next week. For example, on Monday at
            // 10:00 a Monday 08:00 window has already started today, so it is found at offset 7,
            // the following Monday at 08:00.
            var ativas = Janelas.Where(j => j.IsAtiva).ToList();
            if (ativas.Count == 0) return null;

            (AgendamentoJanela, DateTime)? best = null;
            foreach (var j in ativas)
            {
                for (var offset = 0; offset <= 7; offset++)
                {
                    var candidateDate = now.Date.AddDays(offset);
                    var diaCandidato = candidateDate.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)candidateDate.DayOfWeek;
                    if (diaCandidato != j.Dia) continue;
                    var inicio = candidateDate + j.Inicio;
                    // A start equal to or before now is skipped, so a window already in progress
                    // yields its next occurrence, not the current one.
                    if (inicio <= now) continue;
                    // Keeps the earliest start across all windows. On a tie the window earlier in
                    // the list stays, because the comparison is strict.
                    if (best is null || inicio < best.Value.Item2)
                        best = (j, inicio);
                    break;
                }
            }
            return best;
        }

        /// <summary>
        /// Formata countdown curto: "H:mm:ss" se ≥ 1h, caso contrário "mm:ss".
        /// </summary>
        public static string FormatarCountdown(TimeSpan restante)
        {
            // Negative remaining time shows as "00:00". 3725 seconds gives "1:02:05" and 125
            // seconds gives "02:05". Hours come from TotalHours, so 26 hours shows as "26:00:00".
            if (restante < TimeSpan.Zero) restante = TimeSpan.Zero;
            return restante.TotalHours >= 1
                ? $"{(int)restante.TotalHours}:{restante.Minutes:00}:{restante.Seconds:00}"
                : $"{restante.Minutes:00}:{restante.Seconds:00}";
        }

        /// <summary>
        /// Calcula "tempo+" (tempo médio em segundos entre disparos) a partir das janelas.
        /// duracao_janela / MaxMensagens ALVO (por janela). Se MaxMensagens==0 usa fallback (contatosFallback).
        /// </summary>
        public static int CalcularTempoMedio(IEnumerable<AgendamentoJanela> janelas, int contatosFallback = 0)
        {
            // Each window contributes its duration divided by its target, and the results are
            // averaged. For example, 08:00-12:00 with max 240 gives 14400/240 = 60. 13:00-18:00
            // with max 0 and a fallback of 100 gives 18000/100 = 180. The average is 120. Windows
            // without a positive target are skipped. If none contributes, 0 is returned; otherwise
            // the result is at least 1.
            var ativas = janelas.Where(j => j.IsAtiva).ToList();
            if (ativas.Count == 0) return 0;
            var entradas = new List<double>();
            foreach (var j in ativas)
            {
                var dur = j.DuracaoSegundos;
                if (dur <= 0) continue;
                var alvo = j.MaxMensagens > 0 ? j.MaxMensagens : contatosFallback;
                if (alvo <= 0) continue;
                entradas.Add((double)dur / alvo);
            }
            if (entradas.Count == 0) return 0;
            // Math.Round rounds halves to even by default, so an average of 2.5 gives 2.
            return Math.Max(1, (int)Math.Round(entradas.Average()));
        }

        /// <summary>
        /// Intervalo aleatório (segundos) a partir de TempoMedioSegundos: [-20%, +20%] arredondado.
        /// </summary>
        public (int min, int max) IntervaloAleatorioParaTempoMedio()
        {
            // A TempoMedioSegundos of 0 or less is treated as 1, giving (1, 2) after the clamps. A
            // value of 10 gives (8, 12).
            var tm = Math.Max(1, TempoMedioSegundos);
            var min = Math.Max(1, (int)Math.Floor(tm * 0.8));
            var max = Math.Max(min, (int)Math.Ceiling(tm * 1.2));
            return (min, max);
        }

        /// <summary>
        /// Windows are copied with AgendamentoJanela.Clone into a new list, so editing the copy's
        /// windows leaves the original's unchanged. Instances go through their own Clone into a new
        /// list.
        /// </summary>
        public Agendamento Clone() => new()
        {
            Id = Id,
            ContaId = ContaId,
            AssinaturaId = AssinaturaId,
            CampanhaId = CampanhaId,
            ListaNomeId = ListaNomeId,
            Instancias = Instancias.Select(i => i.Clone()).ToList(),
            Janelas = Janelas.Select(j => j.Clone()).ToList(),
            TempoMedioSegundos = TempoMedioSegundos,
            Status = Status,
            CreateAt = CreateAt,
            UpdateAt = UpdateAt,
            CampanhaNome = CampanhaNome,
            ListaNome = ListaNome,
            GrupoNome = GrupoNome
        };
    }

    /// <summary>
    /// One weekly window: a day, a start and end time of day, and a per-window message target where
    /// 0 means no target of its own.
    /// </summary>
    public class AgendamentoJanela
    {
        /// <summary>Dia da semana em convenção Monday=1..Sunday=7 (mesma do BD).</summary>
        public int Dia { get; set; } = 1;   // 1=Seg (BD)
        public TimeSpan Inicio { get; set; }
        public TimeSpan Fim { get; set; }
        public int MaxMensagens { get; set; }

        /// <summary>
        /// Equal or reversed times, such as 22:00-02:00, make the window inactive. It is then
        /// ignored when finding windows and computing the average interval.
        /// </summary>
        [JsonIgnore]
        public bool IsAtiva => Inicio < Fim;
        /// <summary>
        /// The text forms are excluded from JSON so only Inicio and Fim are stored. Setting text
        /// that cannot be parsed silently sets 00:00.
        /// </summary>
        [JsonIgnore]
        public string InicioText { get => FormatHora(Inicio); set => Inicio = ParseHora(value); }
        [JsonIgnore]
        public string FimText { get => FormatHora(Fim); set => Fim = ParseHora(value); }
        /// <summary>
        /// For 08:00-12:00 this is 14400. An inactive window gives 0.
        /// </summary>
        [JsonIgnore]
        public int DuracaoSegundos => Inicio < Fim ? (int)(Fim - Inicio).TotalSeconds : 0;

        public AgendamentoJanela Clone() => new()
        {
            Dia = Dia,
            Inicio = Inicio,
            Fim = Fim,
            MaxMensagens = MaxMensagens
        };

        /// <summary>
        /// Overwrites all four fields in place, so anything already holding this object sees the
        /// new values.
        /// </summary>
        public void CopyFrom(AgendamentoJanela source)
        {
            Dia = source.Dia;
            Inicio = source.Inicio;
            Fim = source.Fim;
            MaxMensagens = source.MaxMensagens;
        }

        /// <summary>
        /// Numbers outside 1..7 are returned as their digits, for example 9 gives "9".
        /// </summary>
        public static string NomeDia(int dia) => dia switch
        {
            1 => "seg",
            2 => "ter",
            3 => "qua",
            4 => "qui",
            5 => "sex",
            6 => "sab",
            7 => "dom",
            _ => dia.ToString()
        };

        /// <summary>
        /// Uses TotalHours and drops seconds, so 08:30:45 gives "08:30" and a span of one day and
        /// 02:30 gives "26:30".
        /// </summary>
        public static string FormatHora(TimeSpan ts) => $"{(int)ts.TotalHours:00}:{ts.Minutes:00}";

        /// <summary>
        /// Tries "hh:mm", then "hh:mm:ss", then general TimeSpan parsing with the invariant
        /// culture. The general form reads a bare integer as days, so "8" becomes eight days and is
        /// later formatted as "192:00".
        /// </summary>
        public static TimeSpan ParseHora(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return TimeSpan.Zero;
            value = value.Trim();
            // Tenta HH:mm
            if (TimeSpan.TryParseExact(value, @"hh\:mm", System.Globalization.CultureInfo.InvariantCulture, out var ts))
                return ts;
            // Tenta HH:mm:ss
            if (TimeSpan.TryParseExact(value, @"hh\:mm\:ss", System.Globalization.CultureInfo.InvariantCulture, out ts))
                return ts;
            // Tenta o formato genérico de TimeSpan
            if (TimeSpan.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, out ts))
                return ts;
            // Anything unparsable yields 00:00 instead of throwing, which callers rely on to keep
            // parsing.
            return TimeSpan.Zero;
        }
    }

    /// <summary>
    /// JSON shape for a window with times as text. Missing fields default to day 1 and "00:00".
    /// </summary>
    public class AgendamentoJanelaDto
    {
        public int Dia { get; set; } = 1;
        public string Inicio { get; set; } = "00:00";
        public string Fim { get; set; } = "00:00";
        public int MaxMensagens { get; set; }

        public static AgendamentoJanelaDto From(AgendamentoJanela j) => new()
        {
            Dia = j.Dia,
            Inicio = AgendamentoJanela.FormatHora(j.Inicio),
            Fim = AgendamentoJanela.FormatHora(j.Fim),
            MaxMensagens = j.MaxMensagens
        };

        /// <summary>
        /// If both times are missing or unreadable, both become 00:00 and the resulting window is
        /// inactive.
        /// </summary>
        public AgendamentoJanela ToJanela() => new()
        {
            Dia = Dia,
            Inicio = AgendamentoJanela.ParseHora(Inicio),
            Fim = AgendamentoJanela.ParseHora(Fim),
            MaxMensagens = MaxMensagens
        };
    }
}
