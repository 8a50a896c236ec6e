/*
 * Stores and loads scheduled sends in the MySQL table envioAgendamentos, filtering every statement
 * by account and subscription ids. Each public method opens its own connection and runs
 * parameterized SQL on it. Reads pass each row through Map, then call LoadNomesAsync on the same
 * open connection to fill display names. Insert and update share AddParams, which writes instances
 * and windows as JSON and copies one window into the flat day and time columns; Map reverses this.
 * The two read methods log errors and return empty results, while the write methods have no catch,
 * so their exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Bellalio.Models;
using MySqlConnector;
using Serilog;

namespace Bellalio.Services;

/// <summary>
/// Implementacao SQL dos agendamentos (tabela <c>envioAgendamentos</c>). Toda
/// query leva AssinaturaId + ContaId.
///
/// Cada AgendamentoInstancia e cada AgendamentoJanela ficam SERIALIZADAS em
/// campos JSON na propria tabela envioAgendamentos (<c>instancias</c> e
/// <c>janelas</c>). A 1a janela tambem e gravada nas colunas
/// diaSemana/horaInicio/horaFim. Aqui e so CRUD + mapeamento.
/// </summary>
public class AgendamentoRepository : IAgendamentoRepository
{
    // Status persistido em envioAgendamentos.status.
    private const string StatusParado = "Parado";
    private const string StatusAtivo = "Ativo";
    private const string StatusPausado = "Pausado";
    private const string StatusIndisponivel = "Indisponivel";

    /// <summary>
    /// Returns an empty list for non-positive ids, a blank connection string, or any exception.
    /// Callers therefore cannot tell "no schedules" apart from a failure. Rows come back ordered by
    /// id.
    /// </summary>
    public async Task<List<Agendamento>> GetAgendamentosAsync(int contaId, int assinaturaId,
        CancellationToken ct = default)
    {
        try
        {
            if (contaId <= 0 || assinaturaId <= 0) return [];
            var cs = DbConnectionFactory.BuildConnectionString();
            if (string.IsNullOrWhiteSpace(cs)) return [];

            await using var conn = new MySqlConnection(cs);
            await conn.OpenAsync(ct);

            const string sql = """
                                  SELECT id, contaId, assinaturaId, campanhaId, listaNomeId,
                                         instancias, janelas, diaSemana, horaInicio, horaFim, tempoMedioSegundos, status, create_at, update_at
                                  FROM envioAgendamentos
                                  WHERE contaId = @contaId AND assinaturaId = @assinaturaId
                                  ORDER BY id
                                  """;
            await using var cmd = new MySqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@contaId", contaId);
            cmd.Parameters.AddWithValue("@assinaturaId", assinaturaId);

            var result = new List<Agendamento>();
            // The reader sits in its own using block so it is disposed before LoadNomesAsync runs
            // more commands on this connection. A MySqlConnector connection allows only one open
            // data reader at a time.
            await using (var reader = await cmd.ExecuteReaderAsync(ct))
            {
                while (await reader.ReadAsync(ct))
                    result.Add(Map(reader));
            }

            await LoadNomesAsync(conn, result, assinaturaId, ct);
            return result;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Erro ao carregar agendamentos (envioAgendamentos)");
            return [];
        }
    }

    /// <summary>
    /// Looks up one schedule by id, but only inside the given account and subscription. An id owned
    /// by another account yields null, the same as a missing row, bad input or an error.
    /// </summary>
    public async Task<Agendamento?> GetAgendamentoByIdAsync(int contaId, int assinaturaId, int id,
        CancellationToken ct = default)
    {
        try
        {
            if (contaId <= 0 || assinaturaId <= 0 || id <= 0) return null;
            var cs = DbConnectionFactory.BuildConnectionString();
            if (string.IsNullOrWhiteSpace(cs)) return null;

            await using var conn = new MySqlConnection(cs);
            await conn.OpenAsync(ct);

            const string sql = """
                                  SELECT id, contaId, assinaturaId, campanhaId, listaNomeId,
                                         instancias, janelas, diaSemana, horaInicio, horaFim, tempoMedioSegundos, status, create_at, update_at
                                  FROM envioAgendamentos
                                  WHERE contaId = @contaId AND assinaturaId = @assinaturaId AND id = @id
                                  LIMIT 1
                                  """;
            await using var cmd = new MySqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@contaId", contaId);
            cmd.Parameters.AddWithValue("@assinaturaId", assinaturaId);
            cmd.Parameters.AddWithValue("@id", id);

            await using var reader = await cmd.ExecuteReaderAsync(ct);
            if (!await reader.ReadAsync(ct)) return null;

            var ag = Map(reader);
            // The reader has to be closed here by hand. Its await using only disposes it at method
            // exit, which would be too late for the name queries that follow on the same
            // connection.
            await reader.CloseAsync();

            await LoadNomesAsync(conn, [ag], assinaturaId, ct);
            return ag;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Erro ao carregar agendamento {Id} (envioAgendamentos)", id);
            return null;
        }
    }

    /// <summary>
    /// Sets agendamento.Id to the new key as a side effect and also returns it. create_at and
    /// update_at come from the server clock, not from the model.
    /// </summary>
    public async Task<int> InsertAgendamentoAsync(Agendamento agendamento, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(agendamento);
        var cs = DbConnectionFactory.RequireConnectionString();

        await using var conn = new MySqlConnection(cs);
        await conn.OpenAsync(ct);

        // A 1a janela (dia/horarios) vai nas colunas diaSemana/horaInicio/horaFim;
        // o JSON completo de janelas+MaxMensagens vai na coluna 'janelas',
        // serializado de agendamento.Janelas.
        const string sql = """
                              INSERT INTO envioAgendamentos
                                  (contaId, assinaturaId, campanhaId, listaNomeId, instancias, janelas, diaSemana, horaInicio, horaFim, tempoMedioSegundos, status, create_at, update_at)
                              VALUES
                                  (@contaId, @assinaturaId, @campanhaId, @listaNomeId, @instancias, @janelas, @diaSemana, @horaInicio, @horaFim, @tempoMedioSegundos, @status, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP)
                              """;
        await using (var cmd = new MySqlCommand(sql, conn))
        {
            AddParams(cmd, agendamento);
            await cmd.ExecuteNonQueryAsync(ct);
        }

        // LAST_INSERT_ID is tracked per connection, so it must run on the same connection right
        // after the INSERT. Another connection would not see this insert's id.
        await using (var idCmd = new MySqlCommand("SELECT LAST_INSERT_ID()", conn))
        {
            var novoId = Convert.ToInt32(await idCmd.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture);
            agendamento.Id = novoId;
            return novoId;
        }
    }

    /// <summary>
    /// The WHERE clause uses the object's own ContaId and AssinaturaId. An Id from a different
    /// account therefore matches no row, and nothing is changed or reported. create_at is never
    /// touched.
    /// </summary>
    public async Task UpdateAgendamentoAsync(Agendamento agendamento, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(agendamento);
        if (agendamento.Id <= 0)
            throw new ArgumentException("Agendamento sem Id para atualização.", nameof(agendamento));
        var cs = DbConnectionFactory.RequireConnectionString();

        await using var conn = new MySqlConnection(cs);
        await conn.OpenAsync(ct);

        const string sql = """
                              UPDATE envioAgendamentos
                              SET campanhaId = @campanhaId,
                                  listaNomeId = @listaNomeId,
                                  instancias = @instancias,
                                  janelas = @janelas,
                                  diaSemana = @diaSemana,
                                  horaInicio = @horaInicio,
                                  horaFim = @horaFim,
                                  tempoMedioSegundos = @tempoMedioSegundos,
                                  status = @status,
                                  update_at = CURRENT_TIMESTAMP
                              WHERE id = @id AND contaId = @contaId AND assinaturaId = @assinaturaId
                              """;
        await using var cmd = new MySqlCommand(sql, conn);
        AddParams(cmd, agendamento);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// The ids are not checked here. A row that doesn't match all three values is simply not
    /// deleted, and no error is raised.
    /// </summary>
    public async Task DeleteAgendamentoAsync(int contaId, int assinaturaId, int id,
        CancellationToken ct = default)
    {
        var cs = DbConnectionFactory.RequireConnectionString();

        await using var conn = new MySqlConnection(cs);
        await conn.OpenAsync(ct);

        const string sql = """
                              DELETE FROM envioAgendamentos
                              WHERE id = @id AND contaId = @contaId AND assinaturaId = @assinaturaId
                              """;
        await using var cmd = new MySqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@contaId", contaId);
        cmd.Parameters.AddWithValue("@assinaturaId", assinaturaId);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Changes only status and update_at. The enum is mapped through ToDbStatus, so Indisponivel is
    /// stored as "Ativo".
    /// </summary>
    public async Task UpdateAgendamentoStatusAsync(int contaId, int assinaturaId, int id,
        AgendamentoStatus status, CancellationToken ct = default)
    {
        var cs = DbConnectionFactory.RequireConnectionString();

        await using var conn = new MySqlConnection(cs);
        await conn.OpenAsync(ct);

        const string sql = """
                              UPDATE envioAgendamentos
                              SET status = @status, update_at = CURRENT_TIMESTAMP
                              WHERE id = @id AND contaId = @contaId AND assinaturaId = @assinaturaId
                              """;
        await using var cmd = new MySqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@status", ToDbStatus(status));
        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@contaId", contaId);
        cmd.Parameters.AddWithValue("@assinaturaId", assinaturaId);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    // ---------- helpers ----------

    private static void AddParams(MySqlCommand cmd, Agendamento a)
    {
        // Both the INSERT and the UPDATE bind this full set of parameters. Each statement reads
        // only the names it uses; the INSERT ignores @id.
        cmd.Parameters.AddWithValue("@id", a.Id);
        cmd.Parameters.AddWithValue("@contaId", a.ContaId);
        cmd.Parameters.AddWithValue("@assinaturaId", a.AssinaturaId);
        cmd.Parameters.AddWithValue("@campanhaId", a.CampanhaId);
        cmd.Parameters.AddWithValue("@listaNomeId", a.ListaNomeId);
        // JSON completo das instancias e das janelas.
        cmd.Parameters.AddWithValue("@instancias", a.SerializeInstancias());
        cmd.Parameters.AddWithValue("@janelas", a.SerializeJanelas());

        // As colunas diaSemana/horaInicio/horaFim recebem a 1a janela ativa (ou a
        // 1a da lista) — o JSON completo de janelas vai na coluna 'janelas'.
        var first = a.Janelas.FirstOrDefault(j => j.IsAtiva) ?? a.Janelas.FirstOrDefault();
        // The fixed date only carries the time of day into a date-time value; Map reads back just
        // TimeOfDay. For example, a start of 08:30 is stored as 2000-01-01 08:30:00. With no
        // windows, day 1 is stored and both times are midnight.
        var data = new DateTime(2000, 1, 1);
        cmd.Parameters.AddWithValue("@diaSemana", first?.Dia ?? 1);
        cmd.Parameters.AddWithValue("@horaInicio", data.Date.Add(first?.Inicio ?? TimeSpan.Zero));
        cmd.Parameters.AddWithValue("@horaFim", data.Date.Add(first?.Fim ?? TimeSpan.Zero));
        cmd.Parameters.AddWithValue("@tempoMedioSegundos", a.TempoMedioSegundos);
        cmd.Parameters.AddWithValue("@status", ToDbStatus(a.Status));
    }

    /// <summary>
    /// Null columns get defaults: tempoMedioSegundos 0, status Parado, and DateTime.MinValue for
    /// create_at and update_at. The id, account, campaign and list columns are read without null
    /// checks.
    /// </summary>
    private static Agendamento Map(MySqlDataReader reader)
    {
        var m = new Agendamento
        {
            Id = reader.GetInt32("id"),
            ContaId = reader.GetInt32("contaId"),
            AssinaturaId = reader.GetInt32("assinaturaId"),
            CampanhaId = reader.GetInt32("campanhaId"),
            ListaNomeId = reader.GetInt32("listaNomeId"),
            TempoMedioSegundos = reader.IsDBNull(reader.GetOrdinal("tempoMedioSegundos")) ? 0 : reader.GetInt32("tempoMedioSegundos"),
            Status = FromDbStatus(reader.IsDBNull(reader.GetOrdinal("status"))
                            ? StatusParado : reader.GetString("status")),
            CreateAt = reader.IsDBNull(reader.GetOrdinal("create_at")) ? DateTime.MinValue : reader.GetDateTime("create_at"),
            UpdateAt = reader.IsDBNull(reader.GetOrdinal("update_at")) ? DateTime.MinValue : reader.GetDateTime("update_at"),
        };

        // The instance and window JSON are read first. The fallback below runs only when the
        // window JSON produced nothing.
        m.DeserializeInstancias(reader.IsDBNull(reader.GetOrdinal("instancias")) ? (string?)null : reader.GetString("instancias"));
        m.DeserializeJanelas(reader.IsDBNull(reader.GetOrdinal("janelas")) ? (string?)null : reader.GetString("janelas"));
        // Fallback: linhas sem janelas serializadas — reconstroi a janela a partir
        // das colunas diaSemana/horaInicio/horaFim para o agendamento nao ficar
        // "sem janela".
        if (m.Janelas.Count == 0)
        {
            try
            {
                int dia = reader.IsDBNull(reader.GetOrdinal("diaSemana")) ? 1 : reader.GetInt32("diaSemana");
                TimeSpan ini = reader.IsDBNull(reader.GetOrdinal("horaInicio")) ? TimeSpan.Zero : reader.GetDateTime("horaInicio").TimeOfDay;
                TimeSpan fim = reader.IsDBNull(reader.GetOrdinal("horaFim")) ? TimeSpan.Zero : reader.GetDateTime("horaFim").TimeOfDay;
                // A window is rebuilt only when its start is strictly before its end. The
                // midnight-to-midnight placeholder that AddParams writes for an empty list fails
                // this test, so no window is added. An overnight range such as 22:00–02:00 is
                // dropped the same way.
                if (ini < fim)
                    m.Janelas.Add(new AgendamentoJanela { Dia = dia, Inicio = ini, Fim = fim, MaxMensagens = 0 });
            }
            catch (Exception ex)
            {
                // Failures here are only logged. The schedule is still returned, with no windows.
                Serilog.Log.Warning(ex, "Falha ao reconstruir janela a partir de diaSemana/horaInicio/horaFim");
            }
        }

        return m;
    }

    // Para exibicao, resolve CampanhaNome + (ListaNome, GrupoNome).
    private static async Task LoadNomesAsync(MySqlConnection conn, List<Agendamento> list,
                                             int assinaturaId, CancellationToken ct)
    {
        // An empty list returns at once, with no queries run.
        if (list.Count == 0) return;

        // Duplicate ids are removed, so each campaign or list is looked up once even when many
        // schedules share it.
        var campanhaIds = list.Select(a => a.CampanhaId).Distinct().ToList();
        var listaIds = list.Select(a => a.ListaNomeId).Distinct().ToList();

        if (campanhaIds.Count > 0)
        {
            // Each id gets its own numbered parameter. For example, ids [5, 9] build "@c0,@c1",
            // and the loop below binds @c0=5 and @c1=9.
            var inList = string.Join(",", campanhaIds.Select((_, i) => $"@c{i}"));
            await using var cmd = new MySqlCommand(
                $"SELECT id, nomeCampanha FROM campanha WHERE id IN ({inList}) AND assinaturaId = @aid AND delete_at IS NULL",
                conn);
            for (int i = 0; i < campanhaIds.Count; i++)
                cmd.Parameters.AddWithValue($"@c{i}", campanhaIds[i]);
            cmd.Parameters.AddWithValue("@aid", assinaturaId);

            var nomes = new Dictionary<int, string>();
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
                nomes[reader.GetInt32("id")] = reader.GetString("nomeCampanha");
            // The reader is closed so that the list query below can run on the same connection.
            await reader.CloseAsync();

            foreach (var it in list)
                if (nomes.TryGetValue(it.CampanhaId, out var n)) it.CampanhaNome = n;
        }

        if (listaIds.Count > 0)
        {
            var inList = string.Join(",", listaIds.Select((_, i) => $"@l{i}"));
            // The LEFT JOIN keeps lists that have no group. For these, grupoNome is NULL and
            // becomes an empty string below.
            await using var cmd = new MySqlCommand(
                "SELECT ln.id, ln.nome AS listaNome, g.nomeGrupo AS grupoNome\r\n" +
                "FROM listaNome ln\r\n" +
                "LEFT JOIN grupo g ON g.id = ln.grupoId\r\n" +
                $"WHERE ln.id IN ({inList}) AND ln.assinaturaId = @aid AND ln.delete_at IS NULL",
                conn);
            for (int i = 0; i < listaIds.Count; i++)
                cmd.Parameters.AddWithValue($"@l{i}", listaIds[i]);
            cmd.Parameters.AddWithValue("@aid", assinaturaId);

            var nomes = new Dictionary<int, (string Lista, string Grupo)>();
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                var lista = reader.IsDBNull(reader.GetOrdinal("listaNome")) ? string.Empty : reader.GetString("listaNome");
                var grupo = reader.IsDBNull(reader.GetOrdinal("grupoNome")) ? string.Empty : reader.GetString("grupoNome");
                // If a later row has the same id, it overwrites the earlier entry.
                nomes[reader.GetInt32("id")] = (lista, grupo);
            }
            await reader.CloseAsync();

            foreach (var it in list)
                if (nomes.TryGetValue(it.ListaNomeId, out var n))
                {
                    it.ListaNome = n.Lista;
                    it.GrupoNome = n.Grupo;
                }
        }
    }

    /// <summary>
    /// Maps the enum to the stored text. Any value not listed, including Parado, is written as
    /// "Parado".
    /// </summary>
    private static string ToDbStatus(AgendamentoStatus status) => status switch
    {
        AgendamentoStatus.Ativo => StatusAtivo,
        AgendamentoStatus.Pausado => StatusPausado,
        // "Indisponível" nao e gravado: trata como Ativo.
        AgendamentoStatus.Indisponivel => StatusAtivo,
        _ => StatusParado,
    };

    /// <summary>
    /// Trimming and lower-casing let " ATIVO " match too. Null, empty or unknown text falls to
    /// Parado. For example, Pausado is written as "Pausado", read as "pausado" and mapped back to
    /// Pausado.
    /// </summary>
    private static AgendamentoStatus FromDbStatus(string? status) => status?.Trim().ToLowerInvariant() switch
    {
        "ativo" => AgendamentoStatus.Ativo,
        "pausado" => AgendamentoStatus.Pausado,
        // Valor "indisponivel" gravado cai em Ativo.
        "indisponivel" or "indisponível" => AgendamentoStatus.Ativo,
        _ => AgendamentoStatus.Parado,
    };
}
