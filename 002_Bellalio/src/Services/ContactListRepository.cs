/*
 * Reads and writes the grupo, listaNome, lista and parametros tables in MySQL, mapping rows into
 * ContactGroup, ContactList and Contact, with every query filtered by an assinaturaId. Each public
 * method opens its own connection from DbConnectionFactory and binds all values as parameters, and
 * most of them wrap their work in an action timer from _actionLog. Writes with several steps run
 * in one transaction that is rolled back and rethrown on any exception. Private helpers take the
 * caller's connection and transaction, so their statements join that transaction.
 * InsertContactAsync, UpdateContactAsync and MoveListAsync keep a contact's grupoId equal to its
 * list's grupoId, and reads of lists and contacts skip rows whose delete_at is set. ImportAsync
 * loads the assinatura's groups, lists and contacts into dictionaries, resolves each import row in
 * memory and sends contact writes in batches.
 */
using Bellalio.Models;
using MySqlConnector;
using Serilog;
using System.Text;

namespace Bellalio.Services;

/// <summary>
/// Each public method builds and disposes its own MySqlConnection, so an instance holds no
/// connection and no per-call state; its only field is the action log used for timing.
/// </summary>
public class ContactListRepository : IContactListRepository
{
    /// <summary>
    /// Timing sink for BeginAction. Complete is called just before normal returns, so when an
    /// exception escapes, the timer is only disposed by its using statement and never completed.
    /// Count and existence queries such as GroupExistsAsync are not timed at all.
    /// </summary>
    private readonly IActionLogService _actionLog;

    /// <summary>
    /// The log service is optional. Passing null, or nothing, makes the repository build its own
    /// ActionLogService, so the class can be created without a container.
    /// </summary>
    public ContactListRepository(IActionLogService? actionLogService = null)
    {
        _actionLog = actionLogService ?? new ActionLogService();
    }

    /// <summary>
    /// Lists every grupo row of the assinatura, sorted by nomeGrupo, and turns the integer id into
    /// the model's string Id. No delete_at filter is applied to grupo here, which matches
    /// DeleteGroupAsync removing group rows outright. An assinatura with no groups yields an empty
    /// list.
    /// </summary>
    public async Task<List<ContactGroup>> GetGroupsAsync(int assinaturaId, CancellationToken ct = default)
    {
        // The timer is completed only after every row has been read. A failed open, query or read
        // leaves it uncompleted.
        using var actionTimer = _actionLog.BeginAction("GetGroups", nameof(ContactListRepository));
        var connectionString = DbConnectionFactory.RequireConnectionString();
        
        await using var conn = new MySqlConnection(connectionString);
        await conn.OpenAsync(ct);

        // The assinatura id is bound as @aid rather than written into the SQL text, the same
        // pattern every query in this class follows.
        await using var cmd = new MySqlCommand("SELECT id, nomeGrupo FROM grupo WHERE assinaturaId = @aid ORDER BY nomeGrupo", conn);
        cmd.Parameters.AddWithValue("@aid", assinaturaId);

        var list = new List<ContactGroup>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // Id is stored as text in the model, so the numeric key is converted with ToString and
            // callers must parse it back for further queries.
            list.Add(new ContactGroup
            {
                Id = reader.GetInt32("id").ToString(),
                Name = reader.GetString("nomeGrupo")
            });
        }

        actionTimer.Complete();
        return list;
    }

    /// <summary>
    /// Adds a group and returns its new numeric id. The INSERT and SELECT LAST_INSERT_ID() run as
    /// one batch on the same connection. MySQL tracks LAST_INSERT_ID per connection, so the value
    /// read belongs to this insert even when other sessions insert at the same time. No
    /// duplicate-name check happens here; GroupExistsAsync is the separate query for that.
    /// </summary>
    public async Task<int> InsertGroupAsync(int assinaturaId, string groupName, CancellationToken ct = default)
    {
        using var actionTimer = _actionLog.BeginAction("InsertGroup", nameof(ContactListRepository));
        var connectionString = DbConnectionFactory.RequireConnectionString();

        await using var conn = new MySqlConnection(connectionString);
        await conn.OpenAsync(ct);

        await using var cmd = new MySqlCommand(
            @"
            INSERT INTO grupo (assinaturaId, nomeGrupo)
            VALUES (@aid, @grupo);
            SELECT LAST_INSERT_ID();",
            conn);
        cmd.Parameters.AddWithValue("@aid", assinaturaId);
        cmd.Parameters.AddWithValue("@grupo", groupName);

        // The INSERT produces no result set, so the scalar comes from the SELECT. MySQL returns
        // LAST_INSERT_ID as an unsigned 64-bit value, and Convert.ToInt32 narrows it to int,
        // throwing OverflowException above int.MaxValue.
        var result = Convert.ToInt32(await cmd.ExecuteScalarAsync(ct));
        actionTimer.Complete();
        return result;
    }

    /// <summary>
    /// Renames a group and stamps update_at. Both id and assinaturaId must match, so an id from
    /// another assinatura changes nothing and the method returns false, just as it does for an
    /// unknown id.
    /// </summary>
    public async Task<bool> UpdateGroupAsync(int groupId, int assinaturaId, string groupName, CancellationToken ct = default)
    {
        using var actionTimer = _actionLog.BeginAction("UpdateGroup", nameof(ContactListRepository));
        var connectionString = DbConnectionFactory.RequireConnectionString();

        await using var conn = new MySqlConnection(connectionString);
        await conn.OpenAsync(ct);

        await using var cmd = new MySqlCommand("UPDATE grupo SET nomeGrupo = @grupo, update_at = NOW() WHERE id = @id AND assinaturaId = @aid", conn);
        cmd.Parameters.AddWithValue("@grupo", groupName);
        cmd.Parameters.AddWithValue("@id", groupId);
        cmd.Parameters.AddWithValue("@aid", assinaturaId);

        // ExecuteNonQuery returns the row count reported by the server, and result > 0 turns that
        // count into the success flag.
        var result = await cmd.ExecuteNonQueryAsync(ct);
        actionTimer.Complete();
        return result > 0;
    }

    /// <summary>
    /// Deletes a group in one transaction. It first confirms the group belongs to the assinatura,
    /// then stamps delete_at on the group's live contacts in lista, and finally removes the grupo
    /// row itself. When the group is not found under this assinatura, the method returns false with
    /// everything rolled back. listaNome rows that point at the group are not touched here.
    /// </summary>
    public async Task<bool> DeleteGroupAsync(int groupId, int assinaturaId, CancellationToken ct = default)
    {
        using var actionTimer = _actionLog.BeginAction("DeleteGroup", nameof(ContactListRepository));
        var connectionString = DbConnectionFactory.RequireConnectionString();

        await using var conn = new MySqlConnection(connectionString);
        await conn.OpenAsync(ct);

        // All three statements share tx, so the ownership check, the contact soft-delete and the
        // group delete either commit together or roll back together.
        await using var tx = await conn.BeginTransactionAsync(ct);
        try
        {
            await using var chk = new MySqlCommand("SELECT id FROM grupo WHERE id = @id AND assinaturaId = @aid LIMIT 1", conn, tx);
            chk.Parameters.AddWithValue("@id", groupId);
            chk.Parameters.AddWithValue("@aid", assinaturaId);
            // ExecuteScalar returns null when no row matches. The timer is still completed on this
            // false path, unlike the Fail paths of UpdateContactAsync.
            if (await chk.ExecuteScalarAsync(ct) == null)
            {
                await tx.RollbackAsync(ct);
                actionTimer.Complete();
                return false;
            }

            // Only contacts whose delete_at is still NULL are stamped, so contacts deleted earlier
            // keep their original deletion time. This statement filters by grupoId alone; it is
            // the ownership check above that limits it to the assinatura.
            await using var delContacts = new MySqlCommand("UPDATE lista SET delete_at = NOW() WHERE grupoId = @gid AND delete_at IS NULL", conn, tx);
            delContacts.Parameters.AddWithValue("@gid", groupId);
            await delContacts.ExecuteNonQueryAsync(ct);

            await using var del = new MySqlCommand("DELETE FROM grupo WHERE id = @id AND assinaturaId = @aid", conn, tx);
            del.Parameters.AddWithValue("@id", groupId);
            del.Parameters.AddWithValue("@aid", assinaturaId);
            var affected = await del.ExecuteNonQueryAsync(ct);

            // Zero rows here means the group disappeared after the check. Rolling back then also
            // undoes the contact soft-delete from the previous step.
            if (affected == 0)
            {
                await tx.RollbackAsync(ct);
                actionTimer.Complete();
                return false;
            }

            await tx.CommitAsync(ct);
            actionTimer.Complete();
            return true;
        }
        catch
        {
            // Any exception, including cancellation through ct, rolls back the whole transaction
            // before being rethrown to the caller.
            await tx.RollbackAsync(ct);
            throw;
        }
    }

    /// <summary>
    /// Tells whether another group of the assinatura already has exactly this name. The comparison
    /// is SQL equality, so case and trailing-space handling follow the column's collation rather
    /// than C# rules. When renaming, pass the group's own id as excludeGroupId so it does not count
    /// against itself. For example, renaming group 7 to its current name with exclude 7 returns
    /// false unless some other group shares that name.
    /// </summary>
    public async Task<bool> GroupExistsAsync(int assinaturaId, string groupName, int? excludeGroupId = null, CancellationToken ct = default)
    {
        var connectionString = DbConnectionFactory.RequireConnectionString();

        await using var conn = new MySqlConnection(connectionString);
        await conn.OpenAsync(ct);

        var sql = "SELECT COUNT(*) FROM grupo WHERE assinaturaId = @aid AND nomeGrupo = @grupo";
        // The extra clause and its parameter are added under the same HasValue test. Changing one
        // without the other would leave the SQL text and the bound parameters out of step.
        if (excludeGroupId.HasValue)
        {
            sql += " AND id <> @exclude";
        }

        await using var cmd = new MySqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@aid", assinaturaId);
        cmd.Parameters.AddWithValue("@grupo", groupName);
        if (excludeGroupId.HasValue)
        {
            cmd.Parameters.AddWithValue("@exclude", excludeGroupId.Value);
        }

        var result = await cmd.ExecuteScalarAsync(ct);
        // COUNT(*) arrives as a 64-bit integer, and any value above zero means a clash.
        return Convert.ToInt32(result) > 0;
    }

    /// <summary>
    /// Counts the lists of one group that are not soft-deleted, filtering by both grupoId and
    /// assinaturaId. A group id from another assinatura therefore yields 0.
    /// </summary>
    public async Task<int> CountListsInGroupAsync(int groupId, int assinaturaId, CancellationToken ct = default)
    {
        var connectionString = DbConnectionFactory.RequireConnectionString();

        await using var conn = new MySqlConnection(connectionString);
        await conn.OpenAsync(ct);

        await using var cmd = new MySqlCommand(@"
            SELECT COUNT(*) FROM listaNome
            WHERE grupoId = @gid AND assinaturaId = @aid AND delete_at IS NULL", conn);
        cmd.Parameters.AddWithValue("@gid", groupId);
        cmd.Parameters.AddWithValue("@aid", assinaturaId);

        var result = await cmd.ExecuteScalarAsync(ct);
        return Convert.ToInt32(result);
    }

    /// <summary>
    /// Counts live contacts of one group that have a non-empty phone. The assinatura filter comes
    /// from the join to grupo, because lista rows are matched only through their grupoId. The test
    /// l.fone &lt;&gt; '' also excludes NULL phones, since comparing NULL yields NULL.
    /// GetContactsAsync uses the same phone filter, so this count matches the contacts listed
    /// there.
    /// </summary>
    public async Task<int> CountContactsInGroupAsync(int groupId, int assinaturaId, CancellationToken ct = default)
    {
        var connectionString = DbConnectionFactory.RequireConnectionString();

        await using var conn = new MySqlConnection(connectionString);
        await conn.OpenAsync(ct);

        await using var cmd = new MySqlCommand(@"
            SELECT COUNT(*) FROM lista l
            JOIN grupo g ON g.id = l.grupoId
            WHERE l.grupoId = @gid AND g.assinaturaId = @aid AND l.delete_at IS NULL AND l.fone <> ''", conn);
        cmd.Parameters.AddWithValue("@gid", groupId);
        cmd.Parameters.AddWithValue("@aid", assinaturaId);

        var result = await cmd.ExecuteScalarAsync(ct);
        return Convert.ToInt32(result);
    }

    // ── Listas (V2: listaNome) ────────────────────────────────────────────────

    public async Task<List<ContactList>> GetListsAsync(int assinaturaId, CancellationToken ct = default)
    {
        // Returns the live lists of the assinatura sorted by name, each with its group's id and
        // name. The LEFT JOIN keeps a list even when no grupo row of the same assinatura matches;
        // such a list keeps its grupoId but gets an empty GroupName.
        using var actionTimer = _actionLog.BeginAction("GetLists", nameof(ContactListRepository));
        var connectionString = DbConnectionFactory.RequireConnectionString();

        await using var conn = new MySqlConnection(connectionString);
        await conn.OpenAsync(ct);

        await using var cmd = new MySqlCommand(@"
            SELECT ln.id AS listaNomeId,
                   ln.nome AS nomeLista,
                   ln.grupoId AS grupoId,
                   g.nomeGrupo AS grupoNome
            FROM listaNome ln
            LEFT JOIN grupo g
                ON g.id = ln.grupoId
               AND g.assinaturaId = ln.assinaturaId
            WHERE ln.assinaturaId = @aid
              AND ln.delete_at IS NULL
            ORDER BY ln.nome", conn);
        cmd.Parameters.AddWithValue("@aid", assinaturaId);

        var list = new List<ContactList>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            var listaNomeId = reader.GetInt32("listaNomeId");
            var nomeLista = reader.GetString("nomeLista");
            // grupoId is read from listaNome, not from the joined grupo, so it is NULL only when
            // the list itself has no group. That case and a stored 0 both become an empty GroupId
            // below.
            var grupoId = reader.IsDBNull(reader.GetOrdinal("grupoId")) ? 0 : reader.GetInt32("grupoId");
            // grupoNome is NULL whenever the LEFT JOIN found no matching group, including when the
            // group belongs to another assinatura.
            var grupoNome = reader.IsDBNull(reader.GetOrdinal("grupoNome")) ? "" : reader.GetString("grupoNome");
            // CreatedAt is not read from the database. Every list returned is stamped with the
            // current UTC time of this call.
            list.Add(new ContactList
            {
                Id = listaNomeId.ToString(),
                ListaNomeId = listaNomeId,
                AssinaturaId = assinaturaId,
                GroupId = grupoId == 0 ? string.Empty : grupoId.ToString(),
                Name = nomeLista,
                GroupName = grupoNome,
                CreatedAt = DateTime.UtcNow
            });
        }

        actionTimer.Complete();
        return list;
    }

    /// <summary>
    /// Counts live lists of the assinatura, optionally narrowed by exact name and by excluding one
    /// list id. A null or whitespace nomeLista drops the name filter, so the call then answers
    /// whether the assinatura has any live list besides the excluded one. For example, with
    /// nomeLista null and excludeListaNomeId 4, an assinatura whose only live list has id 4 gives
    /// false. The name is not trimmed before comparison.
    /// </summary>
    public async Task<bool> ListExistsAsync(int assinaturaId, string? nomeLista = null, int? excludeListaNomeId = null, CancellationToken ct = default)
    {
        var connectionString = DbConnectionFactory.RequireConnectionString();

        await using var conn = new MySqlConnection(connectionString);
        await conn.OpenAsync(ct);

        var sql = "SELECT COUNT(*) FROM listaNome WHERE assinaturaId = @aid AND delete_at IS NULL";
        // The same IsNullOrWhiteSpace test guards both the SQL fragment and its parameter, which
        // keeps the text and the parameters in step.
        if (!string.IsNullOrWhiteSpace(nomeLista))
        {
            sql += " AND nome = @nome";
        }
        if (excludeListaNomeId.HasValue)
        {
            sql += " AND id <> @exclude";
        }

        await using var cmd = new MySqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@aid", assinaturaId);
        if (!string.IsNullOrWhiteSpace(nomeLista))
        {
            cmd.Parameters.AddWithValue("@nome", nomeLista);
        }
        if (excludeListaNomeId.HasValue)
        {
            cmd.Parameters.AddWithValue("@exclude", excludeListaNomeId.Value);
        }

        var result = await cmd.ExecuteScalarAsync(ct);
        return Convert.ToInt32(result) > 0;
    }

    /// <summary>
    /// Cria uma lista nova na tabela listaNome vinculada a um grupo específico.
    /// </summary>
    public async Task<int> CreateListAsync(int groupId, int assinaturaId, string listName, CancellationToken ct = default)
    {
        // Creates a listaNome row inside a transaction, after resolving the assinatura's contaId
        // and confirming that the group belongs to it. Either failure throws
        // InvalidOperationException, which the catch turns into a rollback and rethrow. No
        // duplicate-name check is made here; ListExistsAsync is the separate query for that.
        using var actionTimer = _actionLog.BeginAction("CreateList", nameof(ContactListRepository));
        var connectionString = DbConnectionFactory.RequireConnectionString();

        await using var conn = new MySqlConnection(connectionString);
        await conn.OpenAsync(ct);

        await using var tx = await conn.BeginTransactionAsync(ct);
        try
        {
            // contaId is stored on the new list row, so it is looked up in assinaturas first. An
            // unknown assinatura stops the call before any insert.
            var contaId = await ResolveContaIdAsync(conn, tx, assinaturaId, ct);

            await using var chkGrupo = new MySqlCommand("SELECT id FROM grupo WHERE id = @gid AND assinaturaId = @aid LIMIT 1", conn, tx);
            chkGrupo.Parameters.AddWithValue("@gid", groupId);
            chkGrupo.Parameters.AddWithValue("@aid", assinaturaId);
            // Unlike DeleteGroupAsync, this method reports a group not owned by the assinatura by
            // throwing rather than by returning false.
            if (await chkGrupo.ExecuteScalarAsync(ct) == null)
                throw new InvalidOperationException("Grupo não pertence à assinatura corrente.");

            // The insert runs on the same connection and transaction, so the id from
            // LAST_INSERT_ID belongs to this row, and the row is discarded if the transaction
            // rolls back.
            var listaNomeId = await CreateListaNomeAsync(conn, tx, contaId, assinaturaId, groupId, listName, ct);

            await tx.CommitAsync(ct);
            actionTimer.Complete();
            return listaNomeId;
        }
        catch
        {
            await tx.RollbackAsync(ct);
            throw;
        }
    }

    /// <summary>
    /// Renames a live list of the assinatura and stamps update_at. The UPDATE's row count is
    /// ignored, so an unknown, deleted or foreign list id completes without error and without any
    /// change.
    /// </summary>
    public async Task RenameListAsync(int listaNomeId, int assinaturaId, string newName, CancellationToken ct = default)
    {
        using var actionTimer = _actionLog.BeginAction("RenameList", nameof(ContactListRepository));
        var connectionString = DbConnectionFactory.RequireConnectionString();

        await using var conn = new MySqlConnection(connectionString);
        await conn.OpenAsync(ct);

        await using var cmd = new MySqlCommand(@"
            UPDATE listaNome SET nome = @novo, update_at = NOW()
            WHERE id = @id AND assinaturaId = @aid AND delete_at IS NULL", conn);
        cmd.Parameters.AddWithValue("@novo", newName);
        cmd.Parameters.AddWithValue("@id", listaNomeId);
        cmd.Parameters.AddWithValue("@aid", assinaturaId);

        await cmd.ExecuteNonQueryAsync(ct);
        actionTimer.Complete();
    }

    /// <summary>
    /// Moves a list to another group of the same assinatura and carries its live contacts along.
    /// The destination group is checked first and the method throws if it is not owned. listaNome
    /// is then updated, and the lista rows are updated only if that matched a row, so contacts keep
    /// the same grupoId as their list.
    /// </summary>
    public async Task<bool> MoveListAsync(int listaNomeId, int newGroupId, int assinaturaId, CancellationToken ct = default)
    {
        using var actionTimer = _actionLog.BeginAction("MoveList", nameof(ContactListRepository));
        var connectionString = DbConnectionFactory.RequireConnectionString();

        await using var conn = new MySqlConnection(connectionString);
        await conn.OpenAsync(ct);

        await using var tx = await conn.BeginTransactionAsync(ct);
        try
        {
            await using var chkNewGrupo = new MySqlCommand("SELECT id FROM grupo WHERE id = @gid AND assinaturaId = @aid LIMIT 1", conn, tx);
            chkNewGrupo.Parameters.AddWithValue("@gid", newGroupId);
            chkNewGrupo.Parameters.AddWithValue("@aid", assinaturaId);
            if (await chkNewGrupo.ExecuteScalarAsync(ct) == null)
                throw new InvalidOperationException("Grupo de destino não pertence à assinatura corrente.");

            await using var moveNome = new MySqlCommand(@"
                UPDATE listaNome SET grupoId = @novoGrupo, update_at = NOW()
                WHERE id = @listaNomeId AND assinaturaId = @aid AND delete_at IS NULL", conn, tx);
            moveNome.Parameters.AddWithValue("@novoGrupo", newGroupId);
            moveNome.Parameters.AddWithValue("@listaNomeId", listaNomeId);
            moveNome.Parameters.AddWithValue("@aid", assinaturaId);

            // Zero rows means the list is unknown, deleted or owned by another assinatura, so the
            // transaction is rolled back and false is returned before any contact is touched. This
            // check is also what scopes the next statement, which filters by listaNomeId alone.
            var affected = await moveNome.ExecuteNonQueryAsync(ct);
            if (affected == 0)
            {
                await tx.RollbackAsync(ct);
                actionTimer.Complete();
                return false;
            }

            // Only contacts that are not soft-deleted are moved; deleted ones keep the old
            // grupoId.
            await using var cmd = new MySqlCommand(@"
                UPDATE lista SET grupoId = @novoGrupo, update_at = NOW()
                WHERE listaNomeId = @listaNomeId AND delete_at IS NULL", conn, tx);
            cmd.Parameters.AddWithValue("@novoGrupo", newGroupId);
            cmd.Parameters.AddWithValue("@listaNomeId", listaNomeId);
            await cmd.ExecuteNonQueryAsync(ct);

            await tx.CommitAsync(ct);
            actionTimer.Complete();
            return true;
        }
        catch
        {
            await tx.RollbackAsync(ct);
            throw;
        }
    }

    /// <summary>
    /// Exclui uma lista/subgrupo: remove os envios vinculados (que bloqueiam a operação
    /// pois o banco usa ON DELETE RESTRICT), os contatos e, por fim, o registro da
    /// própria lista (listaNome). Operação transacional.
    /// </summary>
    public async Task<bool> DeleteListAsync(int listaNomeId, int assinaturaId, CancellationToken ct = default)
    {
        // Hard deletes in three steps on one transaction. Ownership is checked only by the last
        // DELETE, which filters by assinaturaId.
        using var actionTimer = _actionLog.BeginAction("DeleteList", nameof(ContactListRepository));
        var connectionString = DbConnectionFactory.RequireConnectionString();

        await using var conn = new MySqlConnection(connectionString);
        await conn.OpenAsync(ct);

        await using var tx = await conn.BeginTransactionAsync(ct);
        try
        {
            // 1. Remove envios vinculados a esta lista (FK RESTRICT bloqueia a exclusão caso contrário)
            await using (var delEnvio = new MySqlCommand("DELETE FROM envio WHERE listaNomeId = @listaNomeId", conn, tx))
            {
                delEnvio.Parameters.AddWithValue("@listaNomeId", listaNomeId);
                await delEnvio.ExecuteNonQueryAsync(ct);
            }

            // 2. Remove DIRETAMENTE todos os contatos da lista (delete_at is null ou não null)
            await using (var delContatos = new MySqlCommand("DELETE FROM lista WHERE listaNomeId = @listaNomeId", conn, tx))
            {
                delContatos.Parameters.AddWithValue("@listaNomeId", listaNomeId);
                await delContatos.ExecuteNonQueryAsync(ct);
            }

            // 3. Remove a própria lista (subgrupo)
            await using (var delLista = new MySqlCommand("DELETE FROM listaNome WHERE id = @id AND assinaturaId = @aid", conn, tx))
            {
                delLista.Parameters.AddWithValue("@id", listaNomeId);
                delLista.Parameters.AddWithValue("@aid", assinaturaId);
                // When the list is not found under this assinatura, rolling back also restores the
                // envio and lista rows removed in steps 1 and 2. Nothing is deleted for a foreign
                // or unknown id.
                var affected = await delLista.ExecuteNonQueryAsync(ct);
                if (affected == 0)
                {
                    await tx.RollbackAsync(ct);
                    actionTimer.Complete();
                    return false;
                }
            }

            await tx.CommitAsync(ct);
            actionTimer.Complete();
            return true;
        }
        catch
        {
            await tx.RollbackAsync(ct);
            throw;
        }
    }

    /// <summary>
    /// Exclui todos os contatos de uma lista (subgrupo) específica. Respeita integridade
    /// referencial removendo antes os envios dependentes.
    /// </summary>
    public async Task<int> DeleteContactsInListAsync(int listaNomeId, int assinaturaId, CancellationToken ct = default)
    {
        // Clears a list's contacts but keeps the list itself. Ownership is checked first, so an
        // unknown, deleted or foreign list returns 0 without deleting anything. Otherwise the
        // result is the number of lista rows removed, soft-deleted ones included, because that
        // DELETE has no delete_at filter.
        using var actionTimer = _actionLog.BeginAction("DeleteContactsInList", nameof(ContactListRepository));
        var connectionString = DbConnectionFactory.RequireConnectionString();
        await using var conn = new MySqlConnection(connectionString);
        await conn.OpenAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        try
        {
            // Confirma que a lista pertence à assinatura
            await using (var chkLista = new MySqlCommand("SELECT id FROM listaNome WHERE id = @id AND assinaturaId = @aid AND delete_at IS NULL LIMIT 1", conn, tx))
            {
                chkLista.Parameters.AddWithValue("@id", listaNomeId);
                chkLista.Parameters.AddWithValue("@aid", assinaturaId);
                if (await chkLista.ExecuteScalarAsync(ct) == null)
                {
                    await tx.RollbackAsync(ct);
                    actionTimer.Complete();
                    return 0;
                }
            }

            // Remove envios dependentes (FK RESTRICT)
            await using (var delEnvio = new MySqlCommand("DELETE FROM envio WHERE listaNomeId = @listaNomeId", conn, tx))
            {
                delEnvio.Parameters.AddWithValue("@listaNomeId", listaNomeId);
                await delEnvio.ExecuteNonQueryAsync(ct);
            }

            // Remove todos os contatos
            await using (var delContatos = new MySqlCommand("DELETE FROM lista WHERE listaNomeId = @listaNomeId", conn, tx))
            {
                delContatos.Parameters.AddWithValue("@listaNomeId", listaNomeId);
                // affected counts only lista rows; the envio rows removed in the previous step are
                // not included in the returned number.
                var affected = await delContatos.ExecuteNonQueryAsync(ct);

                // The commit happens inside the using block, so the command is disposed only after
                // the transaction is committed and the count is ready to return.
                await tx.CommitAsync(ct);
                actionTimer.Complete();
                return affected;
            }
        }
        catch
        {
            await tx.RollbackAsync(ct);
            throw;
        }
    }

    /// <summary>
    /// Counts live contacts with a non-empty phone in one list, using the join to listaNome for the
    /// assinatura filter. A list belonging to another assinatura therefore counts 0.
    /// </summary>
    public async Task<int> CountContactsInListAsync(int listaNomeId, int assinaturaId, CancellationToken ct = default)
    {
        var connectionString = DbConnectionFactory.RequireConnectionString();

        await using var conn = new MySqlConnection(connectionString);
        await conn.OpenAsync(ct);

        await using var cmd = new MySqlCommand(@"
            SELECT COUNT(*) FROM lista l
            JOIN listaNome ln ON ln.id = l.listaNomeId
            WHERE l.listaNomeId = @listaNomeId AND ln.assinaturaId = @aid AND l.delete_at IS NULL AND l.fone <> ''", conn);
        cmd.Parameters.AddWithValue("@listaNomeId", listaNomeId);
        cmd.Parameters.AddWithValue("@aid", assinaturaId);

        var result = await cmd.ExecuteScalarAsync(ct);
        return Convert.ToInt32(result);
    }

    /// <summary>
    /// Returns the lista row ids of a list's contacts that pass every filter: not soft-deleted,
    /// with a non-empty phone, in a list that is itself not soft-deleted and belongs to the
    /// assinatura. An unknown, deleted or foreign list yields an empty list. No ORDER BY is given,
    /// so the ids come in whatever order the server returns.
    /// </summary>
    public async Task<List<int>> ResolveListaIdsAsync(int assinaturaId, int listaNomeId, CancellationToken ct = default)
    {
        var connectionString = DbConnectionFactory.RequireConnectionString();

        await using var conn = new MySqlConnection(connectionString);
        await conn.OpenAsync(ct);

        await using var cmd = new MySqlCommand(@"
            SELECT l.id FROM lista l
            JOIN listaNome ln ON ln.id = l.listaNomeId
            WHERE l.listaNomeId = @listaNomeId AND ln.assinaturaId = @aid
              AND l.delete_at IS NULL AND ln.delete_at IS NULL AND l.fone <> ''", conn);
        cmd.Parameters.AddWithValue("@listaNomeId", listaNomeId);
        cmd.Parameters.AddWithValue("@aid", assinaturaId);

        var ids = new List<int>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            ids.Add(reader.GetInt32("id"));
        }
        return ids;
    }

    // ── Contatos ─────────────────────────────────────────────────────────────

    public async Task<List<Contact>> GetContactsAsync(int assinaturaId, CancellationToken ct = default)
    {
        // Loads every live contact with a non-empty phone across the assinatura's groups. The
        // inner join to grupo both scopes the query by assinatura and drops contacts whose group
        // row no longer exists. listaNome is joined with its delete_at test inside ON, so a
        // contact whose list was soft-deleted still appears. Such a contact gets nomeLista '' from
        // COALESCE, while ListaNomeId keeps the stored l.listaNomeId.
        using var actionTimer = _actionLog.BeginAction("GetContacts", nameof(ContactListRepository));
        var connectionString = DbConnectionFactory.RequireConnectionString();

        await using var conn = new MySqlConnection(connectionString);
        await conn.OpenAsync(ct);

        // Rows come sorted by group name, then list name, then contact name. A contact with no DDD
        // gets a NULL dddValue from the LEFT JOIN to ddd.
        await using var cmd = new MySqlCommand(@"
                SELECT l.id, l.grupoId, l.listaNomeId, COALESCE(ln.nome, '') AS nomeLista,
                       l.nomeContato, l.fone, l.dddId, d.ddd AS dddValue,
                       l.parm1, l.parm2, l.parm3, l.parm4, l.parm5,
                       l.create_at, l.update_at, g.nomeGrupo AS grupoNome
                FROM lista l
                JOIN grupo g ON g.id = l.grupoId
                LEFT JOIN listaNome ln ON ln.id = l.listaNomeId AND ln.delete_at IS NULL
                LEFT JOIN ddd d ON d.id = l.dddId
                WHERE g.assinaturaId = @aid AND l.delete_at IS NULL AND l.fone <> ''
                ORDER BY g.nomeGrupo, nomeLista, l.nomeContato", conn);
        cmd.Parameters.AddWithValue("@aid", assinaturaId);

        var list = new List<Contact>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);

        // Resolve o ordinal de create_at uma vez, antes do loop (evita custo repetido por linha)
        int createdAtOrdinal = -1;
        // GetOrdinal throws when a column is missing from the result, so the catch leaves -1 and
        // every contact then gets DateTime.UtcNow as CreatedAt. The same fallback applies per row
        // when create_at is NULL.
        try { createdAtOrdinal = reader.GetOrdinal("create_at"); } catch { /* coluna ausente */ }

        while (await reader.ReadAsync(ct))
        {
            var createdAt = createdAtOrdinal >= 0 && !reader.IsDBNull(createdAtOrdinal)
                ? reader.GetDateTime(createdAtOrdinal)
                : DateTime.UtcNow;
            // A NULL update_at becomes a null LastModifiedAt rather than a fallback time.
            DateTime? lastModifiedAt = !reader.IsDBNull(reader.GetOrdinal("update_at"))
                ? reader.GetDateTime("update_at")
                : null;

            // Status is set to Valid and LastSentAt to null for every contact; neither value is
            // read from the database.
            list.Add(new Contact
            {
                Id = reader.GetInt32("id").ToString(),
                Name = reader.GetString("nomeContato"),
                Phone = reader.GetString("fone"),
                Ddd = reader.IsDBNull(reader.GetOrdinal("dddValue")) ? null : reader.GetString("dddValue"),
                DddId = reader.IsDBNull(reader.GetOrdinal("dddId")) ? null : reader.GetInt32("dddId"),
                Group = reader.GetString("grupoNome"),
                GroupId = reader.GetInt32("grupoId"),
                List = reader.GetString("nomeLista"),
                ListaNomeId = reader.IsDBNull(reader.GetOrdinal("listaNomeId")) ? null : reader.GetInt32("listaNomeId"),
                Status = ContactStatus.Valid,
                Parm1 = reader.IsDBNull(reader.GetOrdinal("parm1")) ? null : reader.GetString("parm1"),
                Parm2 = reader.IsDBNull(reader.GetOrdinal("parm2")) ? null : reader.GetString("parm2"),
                Parm3 = reader.IsDBNull(reader.GetOrdinal("parm3")) ? null : reader.GetString("parm3"),
                Parm4 = reader.IsDBNull(reader.GetOrdinal("parm4")) ? null : reader.GetString("parm4"),
                Parm5 = reader.IsDBNull(reader.GetOrdinal("parm5")) ? null : reader.GetString("parm5"),
                CreatedAt = createdAt,
                LastModifiedAt = lastModifiedAt,
                LastSentAt = null
            });
        }

        actionTimer.Complete();
        return list;
    }

    /// <summary>
    /// Returns null when the list's grupoId equals groupId, and a user-facing message otherwise. A
    /// null or 0 grupoId gives the message saying the list has no group. A different id gives a
    /// message naming the expected group, falling back to its numeric id when groupName is blank.
    /// For example, list A with grupoId 3 checked against group 5 with groupName null yields a
    /// message that names group 5.
    /// </summary>
    private static string? ValidateListBelongsToGroup(string listaNome, int? listaGrupoId, int groupId, string? groupName)
    {
        if (listaGrupoId == null || listaGrupoId == 0)
            return $"A lista \"{listaNome}\" não está associada a nenhum grupo.";
        if (listaGrupoId.Value != groupId)
        {
            var expected = string.IsNullOrWhiteSpace(groupName) ? groupId.ToString() : groupName;
            return $"A lista \"{listaNome}\" não está associada ao grupo \"{expected}\". " +
                   "Escolha uma lista pertencente a esse grupo.";
        }
        return null;
    }

    /// <summary>
    /// Reads the group's name on the caller's connection and transaction; the name is used only to
    /// word the error from ValidateListBelongsToGroup. The as string cast yields null both when no
    /// row matches and when nomeGrupo is NULL.
    /// </summary>
    private static async Task<string?> GetGroupNameAsync(MySqlConnection conn, MySqlTransaction tx, int groupId, int assinaturaId, CancellationToken ct)
    {
        await using var cmd = new MySqlCommand(
            "SELECT nomeGrupo FROM grupo WHERE id = @gid AND assinaturaId = @aid LIMIT 1",
            conn, tx);
        cmd.Parameters.AddWithValue("@gid", groupId);
        cmd.Parameters.AddWithValue("@aid", assinaturaId);
        var result = await cmd.ExecuteScalarAsync(ct);
        return result as string;
    }

    /// <summary>
    /// Inserts one contact after three checks in one transaction: the group belongs to the
    /// assinatura, the list exists live under the assinatura, and the list's grupoId equals
    /// groupId. Each failed check throws InvalidOperationException, and the catch rolls back. The
    /// DDD stored is the dddId argument, not contact.DddId. No duplicate-phone check is made here;
    /// PhoneExistsAsync and PhoneExistsWithDddAsync are separate queries.
    /// </summary>
    public async Task<int> InsertContactAsync(Contact contact, int listaNomeId, int groupId, int assinaturaId, int? dddId = null, CancellationToken ct = default)
    {
        using var actionTimer = _actionLog.BeginAction("InsertContact", nameof(ContactListRepository));
        var connectionString = DbConnectionFactory.RequireConnectionString();

        await using var conn = new MySqlConnection(connectionString);
        await conn.OpenAsync(ct);

        await using var tx = await conn.BeginTransactionAsync(ct);
        try
        {
            // Validação 1: grupo pertence à assinatura
            await using var chkGrupo = new MySqlCommand("SELECT id FROM grupo WHERE id = @gid AND assinaturaId = @aid LIMIT 1", conn, tx);
            chkGrupo.Parameters.AddWithValue("@gid", groupId);
            chkGrupo.Parameters.AddWithValue("@aid", assinaturaId);
            if (await chkGrupo.ExecuteScalarAsync(ct) == null)
                throw new InvalidOperationException("Grupo não pertence à assinatura corrente.");

            // Validação 2: lista pertence ao grupo correto
            await using var chkLista = new MySqlCommand(
                "SELECT grupoId, nome FROM listaNome WHERE id = @listaNomeId AND assinaturaId = @aid AND delete_at IS NULL LIMIT 1",
                conn, tx);
            chkLista.Parameters.AddWithValue("@listaNomeId", listaNomeId);
            chkLista.Parameters.AddWithValue("@aid", assinaturaId);
            string? listaNome = null;
            int? listaGrupoId = null;
            // This block closes the reader before GetGroupNameAsync runs, because a MySQL
            // connection allows only one open reader at a time.
            await using (var rdr = await chkLista.ExecuteReaderAsync(ct))
            {
                if (await rdr.ReadAsync(ct))
                {
                    listaNome = rdr.GetString("nome");
                    listaGrupoId = rdr.IsDBNull(rdr.GetOrdinal("grupoId")) ? null : rdr.GetInt32("grupoId");
                }
            }
            // listaNome stays null only when no row came back, which means the list is missing,
            // deleted or owned by another assinatura.
            if (listaNome == null)
                throw new InvalidOperationException("A lista selecionada não foi encontrada.");
            // The name is fetched only to word the error message; the group has already been
            // proven to exist under this assinatura.
            var grupoNomeInsert = await GetGroupNameAsync(conn, tx, groupId, assinaturaId, ct);
            // The is { } pattern binds the message only when it is non-null, so any mismatch
            // becomes an exception.
            if (ValidateListBelongsToGroup(listaNome, listaGrupoId, groupId, grupoNomeInsert) is { } listGroupErrorInsert)
                throw new InvalidOperationException(listGroupErrorInsert);

            // Insere contato na tabela 'lista' com FKs para V2
            await using var cmd = new MySqlCommand(@"
                INSERT INTO lista (grupoId, listaNomeId, nomeContato, fone, dddId, parm1, parm2, parm3, parm4, parm5)
                VALUES (@gid, @listaNomeId, @nomeContato, @fone, @dddId, @p1, @p2, @p3, @p4, @p5);
                SELECT LAST_INSERT_ID();", conn, tx);
            cmd.Parameters.AddWithValue("@gid", groupId);
            cmd.Parameters.AddWithValue("@listaNomeId", listaNomeId);
            cmd.Parameters.AddWithValue("@nomeContato", contact.Name);
            cmd.Parameters.AddWithValue("@fone", contact.Phone);
            // Null values are sent as DBNull.Value so that the column receives SQL NULL.
            cmd.Parameters.AddWithValue("@dddId", (object?)dddId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@p1", (object?)contact.Parm1 ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@p2", (object?)contact.Parm2 ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@p3", (object?)contact.Parm3 ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@p4", (object?)contact.Parm4 ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@p5", (object?)contact.Parm5 ?? DBNull.Value);

            // ExecuteScalar returns the SELECT LAST_INSERT_ID() value from the batch, which is the
            // id of the row just inserted on this connection.
            var newId = Convert.ToInt32(await cmd.ExecuteScalarAsync(ct));

            await tx.CommitAsync(ct);
            actionTimer.Complete();
            return newId;
        }
        catch
        {
            await tx.RollbackAsync(ct);
            throw;
        }
    }

    /// <summary>
    /// Updates a contact and reports expected failures through ContactUpdateResult instead of
    /// exceptions. These failures are an invalid group, a missing list, a list not in the group, a
    /// missing contact, and MySQL errors 1451 and 1452. Other exceptions roll back and propagate.
    /// On the Fail paths the transaction is rolled back and the action timer is not completed.
    /// </summary>
    public async Task<ContactUpdateResult> UpdateContactAsync(Contact contact, int listaNomeId, int groupId, int assinaturaId, int? dddId = null, CancellationToken ct = default)
    {
        using var actionTimer = _actionLog.BeginAction("UpdateContact", nameof(ContactListRepository));
        var connectionString = DbConnectionFactory.RequireConnectionString();
        // Contact.Id é string; converte para o id numérico da tabela lista.
        var contactId = int.Parse(contact.Id);

        // contactId has already been parsed from contact.Id, so a non-numeric Id throws
        // FormatException before any connection is opened.
        await using var conn = new MySqlConnection(connectionString);
        await conn.OpenAsync(ct);

        await using var tx = await conn.BeginTransactionAsync(ct);
        // FOREIGN_KEY_CHECKS is a session variable and is not transactional, so a rollback does
        // not reset it. This flag records that the session was switched to 0, so the finally block
        // can switch it back on every exit path, including returns and exceptions.
        var fkChecksDisabled = false;
        try
        {
            // Validação 1: grupo pertence à assinatura
            await using var chkGrupo = new MySqlCommand("SELECT id FROM grupo WHERE id = @gid AND assinaturaId = @aid LIMIT 1", conn, tx);
            chkGrupo.Parameters.AddWithValue("@gid", groupId);
            chkGrupo.Parameters.AddWithValue("@aid", assinaturaId);
            if (await chkGrupo.ExecuteScalarAsync(ct) == null)
            {
                await tx.RollbackAsync(ct);
                // Returning from inside try still runs finally, but fkChecksDisabled is false at
                // this stage, so there is nothing to restore.
                return ContactUpdateResult.Fail(ContactUpdateFailure.InvalidGroup, "Selecione um grupo válido.");
            }

            // Validação 2: lista pertence ao grupo correto
            await using var chkLista = new MySqlCommand(
                "SELECT grupoId, nome FROM listaNome WHERE id = @listaNomeId AND assinaturaId = @aid AND delete_at IS NULL LIMIT 1",
                conn, tx);
            chkLista.Parameters.AddWithValue("@listaNomeId", listaNomeId);
            chkLista.Parameters.AddWithValue("@aid", assinaturaId);
            string? listaNome = null;
            int? listaGrupoId = null;
            await using (var listaReader = await chkLista.ExecuteReaderAsync(ct))
            {
                if (await listaReader.ReadAsync(ct))
                {
                    listaNome = listaReader.GetString("nome");
                    listaGrupoId = listaReader.IsDBNull(listaReader.GetOrdinal("grupoId")) ? null : listaReader.GetInt32("grupoId");
                }
            }
            if (listaNome == null)
            {
                await tx.RollbackAsync(ct);
                return ContactUpdateResult.Fail(ContactUpdateFailure.InvalidList, "A lista selecionada não foi encontrada.");
            }
            var groupName = await GetGroupNameAsync(conn, tx, groupId, assinaturaId, ct);
            if (ValidateListBelongsToGroup(listaNome, listaGrupoId, groupId, groupName) is { } listGroupError)
            {
                await tx.RollbackAsync(ct);
                return ContactUpdateResult.Fail(ContactUpdateFailure.ListNotInGroup, listGroupError);
            }

            // Confirma que o contato pertence à assinatura e obtém a lista atual
            int? currentListaNomeId = null;
            // The contact must be live, and its current listaNomeId must belong to a list of this
            // assinatura; the scalar read is that current listaNomeId. A contact whose listaNomeId
            // is NULL fails the IN test and is reported as NotFound.
            await using (var chkContato = new MySqlCommand(
                "SELECT listaNomeId FROM lista WHERE id = @id AND delete_at IS NULL AND listaNomeId IN (SELECT id FROM listaNome WHERE assinaturaId = @aid) LIMIT 1",
                conn, tx))
            {
                chkContato.Parameters.AddWithValue("@id", contactId);
                chkContato.Parameters.AddWithValue("@aid", assinaturaId);
                var exists = await chkContato.ExecuteScalarAsync(ct);
                if (exists == null)
                {
                    await tx.RollbackAsync(ct);
                    return ContactUpdateResult.Fail(ContactUpdateFailure.NotFound, "O contato não foi encontrado no banco de dados.");
                }
                // exists is a non-null list id here, because the IN test above excludes contacts
                // with a NULL listaNomeId.
                currentListaNomeId = Convert.ToInt32(exists);
            }

            // This compares an int? with an int and is true when the contact is moving to a
            // different list.
            var listaNomeChanged = currentListaNomeId != listaNomeId;

            if (listaNomeChanged)
            {
                // FK checks are switched off only when the contact changes list. When it stays in
                // the same list, listaNomeId is left out of the UPDATE and no switch is made. The
                // log entry records the contact id and both list ids.
                await using var disableFk = new MySqlCommand("SET FOREIGN_KEY_CHECKS=0", conn, tx);
                await disableFk.ExecuteNonQueryAsync(ct);
                fkChecksDisabled = true;
                Log.Information(
                    "UpdateContact: troca de lista (ContactId={ContactId} {CurrentListaNomeId}->{ListaNomeId}) com FOREIGN_KEY_CHECKS=0 devido à FK envio.listaNomeId",
                    contactId, currentListaNomeId, listaNomeId);
            }

            // The unchanged-list variant leaves listaNomeId out of SET. Both variants keep the
            // same ownership filter as the earlier check.
            var updateSql = listaNomeChanged
                ? @"UPDATE lista
                    SET grupoId = @gid, listaNomeId = @listaNomeId, nomeContato = @nomeContato, fone = @fone,
                        dddId = @dddId,
                        parm1 = @p1, parm2 = @p2, parm3 = @p3, parm4 = @p4, parm5 = @p5, update_at = NOW()
                    WHERE id = @id AND delete_at IS NULL
                      AND listaNomeId IN (SELECT id FROM listaNome WHERE assinaturaId = @aid)"
                : @"UPDATE lista
                    SET grupoId = @gid, nomeContato = @nomeContato, fone = @fone,
                        dddId = @dddId,
                        parm1 = @p1, parm2 = @p2, parm3 = @p3, parm4 = @p4, parm5 = @p5, update_at = NOW()
                    WHERE id = @id AND delete_at IS NULL
                      AND listaNomeId IN (SELECT id FROM listaNome WHERE assinaturaId = @aid)";

            await using var cmd = new MySqlCommand(updateSql, conn, tx);
            cmd.Parameters.AddWithValue("@gid", groupId);
            // @listaNomeId is bound only for the variant whose SQL uses it.
            if (listaNomeChanged)
            {
                cmd.Parameters.AddWithValue("@listaNomeId", listaNomeId);
            }
            cmd.Parameters.AddWithValue("@nomeContato", contact.Name);
            cmd.Parameters.AddWithValue("@fone", contact.Phone);
            // The DDD written is the dddId argument, not contact.DddId, matching
            // InsertContactAsync.
            cmd.Parameters.AddWithValue("@dddId", (object?)dddId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@p1", (object?)contact.Parm1 ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@p2", (object?)contact.Parm2 ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@p3", (object?)contact.Parm3 ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@p4", (object?)contact.Parm4 ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@p5", (object?)contact.Parm5 ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@id", contactId);
            cmd.Parameters.AddWithValue("@aid", assinaturaId);

            var affected = await cmd.ExecuteNonQueryAsync(ct);

            // Zero rows means the contact stopped matching after the earlier check, so NotFound is
            // returned after a rollback. finally still restores FOREIGN_KEY_CHECKS if it was
            // switched off.
            if (affected == 0)
            {
                await tx.RollbackAsync(ct);
                return ContactUpdateResult.Fail(ContactUpdateFailure.NotFound, "O contato não foi encontrado no banco de dados.");
            }

            // Checks are restored before the commit, on the same transaction. The flag is then
            // cleared so that finally does not issue the restore a second time.
            if (fkChecksDisabled)
            {
                await using var enableFk = new MySqlCommand("SET FOREIGN_KEY_CHECKS=1", conn, tx);
                await enableFk.ExecuteNonQueryAsync(ct);
                fkChecksDisabled = false;
            }

            await tx.CommitAsync(ct);
            actionTimer.Complete();
            return ContactUpdateResult.Ok();
        }
        catch (MySqlException mysqlEx) when (mysqlEx.Number is 1451 or 1452)
        {
            // 1451: não é possível atualizar o pai (envio referencia lista.Id) mesmo com FK_CHECKS=0
            // em contextos específicos (ex.: trigger/estado do servidor). 1452: FK inválida.
            await tx.RollbackAsync(ct);
            // Both error codes map to BlockedByEnvio with the same message, so callers cannot tell
            // 1451 from 1452; only the logged exception keeps the number. The rollback runs first,
            // and finally still restores FK checks.
            Log.Warning(mysqlEx, "UpdateContact bloqueado por FK envio/lista. ContactId={ContactId} ListaNomeId={ListaNomeId}", contactId, listaNomeId);
            return ContactUpdateResult.Fail(
                ContactUpdateFailure.BlockedByEnvio,
                "Não é possível mover o contato para outra lista: existem envios registrados vinculados à lista atual.");
        }
        catch
        {
            await tx.RollbackAsync(ct);
            throw;
        }
        finally
        {
            // The restore command has no transaction, because the transaction has already ended by
            // now. It uses CancellationToken.None so that a cancelled ct cannot skip it. Its
            // errors are swallowed so they do not replace the exception or result already on its
            // way out.
            if (fkChecksDisabled)
            {
                try
                {
                    await using var cmd = new MySqlCommand("SET FOREIGN_KEY_CHECKS=1", conn);
                    await cmd.ExecuteNonQueryAsync(CancellationToken.None);
                }
                catch { /* ignora erros de restauração */ }
            }
        }
    }

    /// <summary>
    /// Soft-deletes one contact by stamping delete_at. Ownership is judged through the contact's
    /// grupoId, not its listaNomeId as in UpdateContactAsync. The method returns false for an
    /// unknown id, a contact of another assinatura, or a contact already deleted, so a second call
    /// for the same id returns false.
    /// </summary>
    public async Task<bool> DeleteContactAsync(int contactId, int assinaturaId, CancellationToken ct = default)
    {
        using var actionTimer = _actionLog.BeginAction("DeleteContact", nameof(ContactListRepository));
        var connectionString = DbConnectionFactory.RequireConnectionString();

        await using var conn = new MySqlConnection(connectionString);
        await conn.OpenAsync(ct);

        // Delete apenas se pertence a um grupo da assinatura corrente (multi-tenant safe)
        await using var cmd = new MySqlCommand(@"
            UPDATE lista SET delete_at = NOW()
            WHERE id = @id AND delete_at IS NULL
              AND grupoId IN (SELECT g.id FROM grupo g WHERE g.assinaturaId = @aid)", conn);
        cmd.Parameters.AddWithValue("@id", contactId);
        cmd.Parameters.AddWithValue("@aid", assinaturaId);
        var affected = await cmd.ExecuteNonQueryAsync(ct);
        actionTimer.Complete();
        return affected > 0;
    }

    /// <summary>
    /// Checks whether any live contact in the assinatura's groups has exactly this phone, whatever
    /// its list or DDD. excludeContactId lets an edit ignore the contact being edited. The phone is
    /// compared as sent, with no trimming.
    /// </summary>
    public async Task<bool> PhoneExistsAsync(int assinaturaId, string phone, int? excludeContactId = null, CancellationToken ct = default)
    {
        var connectionString = DbConnectionFactory.RequireConnectionString();

        await using var conn = new MySqlConnection(connectionString);
        await conn.OpenAsync(ct);

        var sql = @"SELECT COUNT(*) FROM lista l
                    JOIN grupo g ON g.id = l.grupoId
                    WHERE g.assinaturaId = @aid AND l.fone = @fone AND l.delete_at IS NULL";
        // The clause and its parameter are added under the same test, as in the other existence
        // checks.
        if (excludeContactId.HasValue)
        {
            sql += " AND l.id <> @exclude";
        }

        await using var cmd = new MySqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@aid", assinaturaId);
        cmd.Parameters.AddWithValue("@fone", phone);
        if (excludeContactId.HasValue)
        {
            cmd.Parameters.AddWithValue("@exclude", excludeContactId.Value);
        }

        var result = await cmd.ExecuteScalarAsync(ct);
        return Convert.ToInt32(result) > 0;
    }

    /// <summary>
    /// A narrower duplicate check: a match needs the same group, list, DDD id and phone. dddId is a
    /// plain int, so contacts stored with a NULL dddId never match, because NULL = value is not
    /// true in SQL.
    /// </summary>
    public async Task<bool> PhoneExistsWithDddAsync(int assinaturaId, int groupId, int listaNomeId, int dddId, string phone, int? excludeContactId = null, CancellationToken ct = default)
    {
        var connectionString = DbConnectionFactory.RequireConnectionString();

        await using var conn = new MySqlConnection(connectionString);
        await conn.OpenAsync(ct);

        var sql = @"SELECT COUNT(*) FROM lista l
                    JOIN grupo g ON g.id = l.grupoId
                    WHERE g.assinaturaId = @aid AND l.grupoId = @gid AND l.listaNomeId = @listaNomeId
                      AND l.dddId = @dddId AND l.fone = @fone AND l.delete_at IS NULL";
        if (excludeContactId.HasValue)
        {
            sql += " AND l.id <> @exclude";
        }

        await using var cmd = new MySqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@aid", assinaturaId);
        cmd.Parameters.AddWithValue("@gid", groupId);
        cmd.Parameters.AddWithValue("@listaNomeId", listaNomeId);
        cmd.Parameters.AddWithValue("@dddId", dddId);
        cmd.Parameters.AddWithValue("@fone", phone);
        if (excludeContactId.HasValue)
        {
            cmd.Parameters.AddWithValue("@exclude", excludeContactId.Value);
        }

        var result = await cmd.ExecuteScalarAsync(ct);
        return Convert.ToInt32(result) > 0;
    }

    /// <summary>
    /// Returns the id of a live contact with this exact phone in the assinatura's groups, or null
    /// when there is none. LIMIT 1 comes without ORDER BY, so when several contacts share the
    /// phone, the query does not define which one is returned.
    /// </summary>
    public async Task<int?> FindListaRowIdByPhoneAsync(int assinaturaId, string phone, CancellationToken ct = default)
    {
        var connectionString = DbConnectionFactory.RequireConnectionString();
        await using var conn = new MySqlConnection(connectionString);
        await conn.OpenAsync(ct);

        await using var cmd = new MySqlCommand(@"
            SELECT l.id FROM lista l
            JOIN grupo g ON g.id = l.grupoId
            WHERE g.assinaturaId = @aid AND l.fone = @fone AND l.delete_at IS NULL LIMIT 1", conn);
        cmd.Parameters.AddWithValue("@aid", assinaturaId);
        cmd.Parameters.AddWithValue("@fone", phone);
        var result = await cmd.ExecuteScalarAsync(ct);
        return result == null ? null : Convert.ToInt32(result);
    }

    /// <summary>
    /// Returns the five display labels for the parm columns of the assinatura. When no live
    /// parametros row exists, all five labels fall back to Parm1 through Parm5. When a single
    /// column is NULL, only that position falls back.
    /// </summary>
    public async Task<(string Label1, string Label2, string Label3, string Label4, string Label5)> GetParametersAsync(int assinaturaId, CancellationToken ct = default)
    {
        var connectionString = DbConnectionFactory.RequireConnectionString();
        await using var conn = new MySqlConnection(connectionString);
        await conn.OpenAsync(ct);

        await using var cmd = new MySqlCommand("SELECT parm1, parm2, parm3, parm4, parm5 FROM parametros WHERE assinaturaId = @aid AND delete_at IS NULL LIMIT 1", conn);
        cmd.Parameters.AddWithValue("@aid", assinaturaId);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        if (await reader.ReadAsync(ct))
        {
            // Columns are read by ordinal, so their positions must stay in the same order as in
            // the SELECT above.
            return (
                reader.IsDBNull(0) ? "Parm1" : reader.GetString(0),
                reader.IsDBNull(1) ? "Parm2" : reader.GetString(1),
                reader.IsDBNull(2) ? "Parm3" : reader.GetString(2),
                reader.IsDBNull(3) ? "Parm4" : reader.GetString(3),
                reader.IsDBNull(4) ? "Parm5" : reader.GetString(4)
            );
        }
        return ("Parm1", "Parm2", "Parm3", "Parm4", "Parm5");
    }

    /// <summary>
    /// Updates the labels on the assinatura's live parametros rows. Nothing is inserted when no
    /// such row exists, and the method then returns false.
    /// </summary>
    public async Task<bool> UpdateParametersAsync(int assinaturaId, string parm1, string parm2, string parm3, string parm4, string parm5, CancellationToken ct = default)
    {
        using var actionTimer = _actionLog.BeginAction("UpdateParameters", nameof(ContactListRepository));
        var connectionString = DbConnectionFactory.RequireConnectionString();
        await using var conn = new MySqlConnection(connectionString);
        await conn.OpenAsync(ct);

        await using var cmd = new MySqlCommand(@"
            UPDATE parametros
            SET parm1 = @p1, parm2 = @p2, parm3 = @p3, parm4 = @p4, parm5 = @p5, update_at = CURRENT_TIMESTAMP
            WHERE assinaturaId = @aid AND delete_at IS NULL", conn);
        cmd.Parameters.AddWithValue("@aid", assinaturaId);
        cmd.Parameters.AddWithValue("@p1", parm1);
        cmd.Parameters.AddWithValue("@p2", parm2);
        cmd.Parameters.AddWithValue("@p3", parm3);
        cmd.Parameters.AddWithValue("@p4", parm4);
        cmd.Parameters.AddWithValue("@p5", parm5);
        var result = await cmd.ExecuteNonQueryAsync(ct);
        actionTimer.Complete();
        return result > 0;
    }

    /// <summary>
    /// Reads contaId from assinaturas for the given id, on the caller's transaction. A missing
    /// assinatura throws InvalidOperationException, which makes CreateListAsync and ImportAsync
    /// roll back before any write.
    /// </summary>
    private async Task<int> ResolveContaIdAsync(MySqlConnection conn, MySqlTransaction tx, int assinaturaId, CancellationToken ct)
    {
        await using var cmd = new MySqlCommand("SELECT contaId FROM assinaturas WHERE id = @aid LIMIT 1", conn, tx);
        cmd.Parameters.AddWithValue("@aid", assinaturaId);
        var result = await cmd.ExecuteScalarAsync(ct);
        if (result == null)
            throw new InvalidOperationException($"Assinatura {assinaturaId} não encontrada.");
        return Convert.ToInt32(result);
    }

    /// <summary>
    /// Looks up a live list by exact name anywhere in the assinatura, regardless of group, and
    /// returns null when none matches.
    /// </summary>
    private async Task<int?> FindListaNomeByNameAsync(MySqlConnection conn, MySqlTransaction tx, int assinaturaId, string nomeLista, CancellationToken ct)
    {
        await using var cmd = new MySqlCommand(
            "SELECT id FROM listaNome WHERE assinaturaId = @aid AND nome = @nome AND delete_at IS NULL LIMIT 1",
            conn, tx);
        cmd.Parameters.AddWithValue("@aid", assinaturaId);
        cmd.Parameters.AddWithValue("@nome", nomeLista);
        var result = await cmd.ExecuteScalarAsync(ct);
        return result == null ? null : Convert.ToInt32(result);
    }

    /// <summary>
    /// Inserts a listaNome row on the caller's connection and transaction and returns its id from
    /// LAST_INSERT_ID. It makes no checks of its own: CreateListAsync validates the group first,
    /// and ImportAsync calls it only after its caches found no matching list.
    /// </summary>
    private async Task<int> CreateListaNomeAsync(MySqlConnection conn, MySqlTransaction tx, int contaId, int assinaturaId, int groupId, string nomeLista, CancellationToken ct)
    {
        await using var ins = new MySqlCommand(@"
            INSERT INTO listaNome (contaId, assinaturaId, grupoId, nome) VALUES (@contaId, @aid, @gid, @nome);
            SELECT LAST_INSERT_ID();", conn, tx);
        ins.Parameters.AddWithValue("@contaId", contaId);
        ins.Parameters.AddWithValue("@aid", assinaturaId);
        ins.Parameters.AddWithValue("@gid", groupId);
        ins.Parameters.AddWithValue("@nome", nomeLista);
        var result = await ins.ExecuteScalarAsync(ct);
        return Convert.ToInt32(result);
    }

    /// <summary>
    /// Returns an existing live list with this name, or creates one. The name match ignores
    /// groupId, so a list of that name in another group is returned unchanged; groupId is used only
    /// when a new row is created.
    /// </summary>
    private async Task<int> FindOrCreateListaNomeAsync(MySqlConnection conn, MySqlTransaction tx, int contaId, int assinaturaId, int groupId, string nomeLista, CancellationToken ct)
    {
        var existing = await FindListaNomeByNameAsync(conn, tx, assinaturaId, nomeLista, ct);
        if (existing.HasValue)
            return existing.Value;
        return await CreateListaNomeAsync(conn, tx, contaId, assinaturaId, groupId, nomeLista, ct);
    }

    /// <summary>
    /// Imports contact rows in a single transaction. The assinatura's existing groups, lists and
    /// live contacts are first loaded into dictionaries, so each row is resolved in memory. A row's
    /// group is matched by id or name, its list by id or by name within the group, and its contact
    /// by ContatoId or by list, DDD and phone. Contact writes are queued and sent in batches by
    /// FlushPendingAsync, while group and list changes are written at once. The tuple gives group
    /// counts first, then list counts, each as created, updated and reused, and ends with contacts
    /// inserted and updated.
    /// </summary>
    public async Task<(int GroupsInserted, int GroupsUpdated, int GroupsReused, int ListsInserted, int ListsUpdated, int ListsReused, int ContactsInserted, int ContactsUpdated)> ImportAsync(int assinaturaId, IReadOnlyList<ContactImportRow> rows, IProgress<int>? progress = null, CancellationToken ct = default)
    {
        using var actionTimer = _actionLog.BeginAction("ImportContacts", nameof(ContactListRepository));
        var connectionString = DbConnectionFactory.RequireConnectionString();

        // An empty input reports 100 percent and returns all zeros without opening a connection.
        if (rows.Count == 0)
        {
            progress?.Report(100);
            actionTimer.Complete();
            return (0, 0, 0, 0, 0, 0, 0, 0);
        }

        await using var conn = new MySqlConnection(connectionString);
        await conn.OpenAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        try
        {
            // 0. Resolve contaId da assinatura
            var contaId = await ResolveContaIdAsync(conn, tx, assinaturaId, ct);

            // 1. Pré-carrega todos os dados existentes na assinatura para cache em memória
            var groupIdCache = new Dictionary<int, int>();
            // groupIdCache maps a row's GrupoId to the group id resolved for it during this
            // import. groupIdByName maps a trimmed name, compared ignoring case, to a group id.
            // groupNameById holds the stored name of each existing group id, so only ids belonging
            // to this assinatura are recognised.
            var groupIdByName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var groupNameById = new Dictionary<int, string>();
            // listaIdCache maps a row's ListaNomeId to its resolved list id. listaIdByNomeGrupo
            // uses a case-insensitive key of the form groupId|name, so the same list name can
            // exist once per group; for example, group 12 and list A give the key 12|A.
            // listaMetaById keeps the group and name of each known list so that renames and moves
            // can be detected.
            var listaIdCache = new Dictionary<int, int>();
            var listaIdByNomeGrupo = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var listaMetaById = new Dictionary<int, (int grupoId, string nomeLista)>();

            // These counters are returned to the caller and written to the final log entry. Each
            // later row that matches a contact already touched adds one more update.
            int groupsCreated = 0, listsCreated = 0, contactsInserted = 0;
            int groupsUpdated = 0, listsUpdated = 0, contactsUpdated = 0;
            int groupsReused = 0, listsReused = 0;

            await using (var cmd = new MySqlCommand(
                "SELECT id, nomeGrupo FROM grupo WHERE assinaturaId = @aid", conn, tx))
            {
                cmd.Parameters.AddWithValue("@aid", assinaturaId);
                await using var reader = await cmd.ExecuteReaderAsync(ct);
                while (await reader.ReadAsync(ct))
                {
                    var id = reader.GetInt32("id");
                    // Names are trimmed before being used as keys, matching the trimming applied
                    // to row.GroupName in the loop below.
                    var nome = (reader.GetString("nomeGrupo") ?? string.Empty).Trim();
                    groupNameById[id] = nome;
                    // When two groups share a name, ignoring case, the first id read keeps the
                    // name entry.
                    if (!groupIdByName.ContainsKey(nome))
                        groupIdByName[nome] = id;
                }
            }

            await using (var cmd = new MySqlCommand(
                "SELECT id, nome, grupoId FROM listaNome WHERE assinaturaId = @aid AND delete_at IS NULL", conn, tx))
            {
                cmd.Parameters.AddWithValue("@aid", assinaturaId);
                await using var reader = await cmd.ExecuteReaderAsync(ct);
                while (await reader.ReadAsync(ct))
                {
                    var id = reader.GetInt32("id");
                    var nome = (reader.GetString("nome") ?? string.Empty).Trim();
                    var gid = reader.GetInt32("grupoId");
                    listaMetaById[id] = (gid, nome);
                    var key = $"{gid}|{nome}";
                    // As with groups, the first list read for a given group and name keeps the
                    // key.
                    if (!listaIdByNomeGrupo.ContainsKey(key))
                        listaIdByNomeGrupo[key] = id;
                }
            }

            // contactById holds the last known state of each live contact: group, list, phone, DDD
            // id and the five parm values. The parm values fill blanks in later rows, and the
            // group and list validate a row's ContatoId.
            var contactById = new Dictionary<int, (int grupoId, int listaNomeId, string fone, int? dddId, string? parm1, string? parm2, string? parm3, string? parm4, string? parm5)>();
            // contactIdByPhoneKey maps listId|dddId|phone, compared ignoring case, to a contact
            // id. For example, list 12, DDD id 3 and phone 99999999 give 12|3|99999999, while a
            // null DDD id leaves the middle empty: 12||99999999. The first contact read for a key
            // keeps it.
            var contactIdByPhoneKey = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            // Carrega todos os contatos existentes da assinatura
            await using (var cmd = new MySqlCommand(@"
                SELECT l.id, l.grupoId, l.listaNomeId, l.fone, l.dddId, l.parm1, l.parm2, l.parm3, l.parm4, l.parm5
                FROM lista l
                JOIN grupo g ON g.id = l.grupoId
                WHERE g.assinaturaId = @aid AND l.delete_at IS NULL", conn, tx))
            {
                cmd.Parameters.AddWithValue("@aid", assinaturaId);
                await using var reader = await cmd.ExecuteReaderAsync(ct);
                while (await reader.ReadAsync(ct))
                {
                    var id = reader.GetInt32("id");
                    var gid = reader.GetInt32("grupoId");
                    // A contact with no listaNomeId is cached under list 0.
                    var lid = reader.IsDBNull(reader.GetOrdinal("listaNomeId")) ? 0 : reader.GetInt32("listaNomeId");
                    var fone = reader.GetString("fone") ?? string.Empty;
                    int? dddId = reader.IsDBNull(reader.GetOrdinal("dddId")) ? null : reader.GetInt32("dddId");
                    string? p1 = reader.IsDBNull(reader.GetOrdinal("parm1")) ? null : reader.GetString("parm1");
                    string? p2 = reader.IsDBNull(reader.GetOrdinal("parm2")) ? null : reader.GetString("parm2");
                    string? p3 = reader.IsDBNull(reader.GetOrdinal("parm3")) ? null : reader.GetString("parm3");
                    string? p4 = reader.IsDBNull(reader.GetOrdinal("parm4")) ? null : reader.GetString("parm4");
                    string? p5 = reader.IsDBNull(reader.GetOrdinal("parm5")) ? null : reader.GetString("parm5");

                    contactById[id] = (gid, lid, fone, dddId, p1, p2, p3, p4, p5);
                    var cpKey = $"{lid}|{dddId}|{fone}";
                    if (!contactIdByPhoneKey.ContainsKey(cpKey))
                        contactIdByPhoneKey[cpKey] = id;
                }
            }

            // processedRows drives progress: a report is made every 25 rows and on the last row,
            // capped at 99 until the final flush is done. With 200 rows, row 25 reports 12
            // (integer division of 2500 by 200) and row 200 reports 99.
            int processedRows = 0;
            // Acumuladores para lote — inserts/updates de contatos são enviados em blocos
            var pendingInserts = new List<(int groupId, int listaNomeId, Contact contact, string phone, string phoneKey)>();
            // These are the queued contact writes. An insert entry keeps its phone key, so
            // duplicates within one batch can be merged and the new id can be recorded after the
            // INSERT. An update entry carries the id of the existing contact.
            var pendingUpdates = new List<(int contactId, int groupId, int listaNomeId, Contact contact, string phone)>();

            // Sends queued updates first, then queued inserts, on the import's connection and
            // transaction, clearing each queue after its statement runs. Inserted rows are read
            // back so their ids enter the caches before the next rows are resolved.
            async Task FlushPendingAsync()
            {
                if (pendingUpdates.Count > 0)
                {
                    var sb = new StringBuilder();
                    // All updates are joined into one multi-statement command. Parameter names
                    // carry the entry index, so a batch of 100 updates binds 1100 parameters.
                    await using var cmd = new MySqlCommand(string.Empty, conn, tx);
                    for (int i = 0; i < pendingUpdates.Count; i++)
                    {
                        var (contactId, gId, listaId, contact, phone) = pendingUpdates[i];
                        // Each UPDATE targets a row by id only. Ids reach this queue only from
                        // contactById or contactIdByPhoneKey, which hold this assinatura's live
                        // contacts loaded above or rows inserted by this import.
                        sb.Append($"UPDATE lista SET nomeContato=@n{i}, listaNomeId=@ln{i}, grupoId=@g{i}, fone=@f{i}, dddId=@d{i}, parm1=@a{i}, parm2=@b{i}, parm3=@c{i}, parm4=@e{i}, parm5=@h{i}, update_at=NOW() WHERE id=@id{i};");
                        cmd.Parameters.AddWithValue($"@n{i}", contact.Name);
                        cmd.Parameters.AddWithValue($"@ln{i}", listaId);
                        cmd.Parameters.AddWithValue($"@g{i}", gId);
                        cmd.Parameters.AddWithValue($"@f{i}", phone);
                        // Unlike InsertContactAsync, the DDD written here comes from
                        // contact.DddId.
                        cmd.Parameters.AddWithValue($"@d{i}", (object?)contact.DddId ?? DBNull.Value);
                        cmd.Parameters.AddWithValue($"@a{i}", (object?)contact.Parm1 ?? DBNull.Value);
                        cmd.Parameters.AddWithValue($"@b{i}", (object?)contact.Parm2 ?? DBNull.Value);
                        cmd.Parameters.AddWithValue($"@c{i}", (object?)contact.Parm3 ?? DBNull.Value);
                        cmd.Parameters.AddWithValue($"@e{i}", (object?)contact.Parm4 ?? DBNull.Value);
                        cmd.Parameters.AddWithValue($"@h{i}", (object?)contact.Parm5 ?? DBNull.Value);
                        cmd.Parameters.AddWithValue($"@id{i}", contactId);
                    }
                    cmd.CommandText = sb.ToString();
                    await cmd.ExecuteNonQueryAsync(ct);
                    pendingUpdates.Clear();
                }

                if (pendingInserts.Count > 0)
                {
                    // One multi-row INSERT is sent per flush, with 10 parameters per row, so a
                    // full batch of 100 binds 1000 parameters.
                    var sb = new StringBuilder("INSERT INTO lista (grupoId, listaNomeId, nomeContato, fone, dddId, parm1, parm2, parm3, parm4, parm5) VALUES ");
                    await using var cmd = new MySqlCommand(string.Empty, conn, tx);
                    for (int i = 0; i < pendingInserts.Count; i++)
                    {
                        // A comma goes before every value tuple except the first.
                        if (i > 0) sb.Append(',');
                        var (gId, lId, contact, phone, _) = pendingInserts[i];
                        sb.Append($"(@g{i}, @ln{i}, @n{i}, @f{i}, @d{i}, @a{i}, @b{i}, @c{i}, @e{i}, @h{i})");
                        cmd.Parameters.AddWithValue($"@g{i}", gId);
                        cmd.Parameters.AddWithValue($"@ln{i}", lId);
                        cmd.Parameters.AddWithValue($"@n{i}", contact.Name);
                        cmd.Parameters.AddWithValue($"@f{i}", phone);
                        cmd.Parameters.AddWithValue($"@d{i}", (object?)contact.DddId ?? DBNull.Value);
                        cmd.Parameters.AddWithValue($"@a{i}", (object?)contact.Parm1 ?? DBNull.Value);
                        cmd.Parameters.AddWithValue($"@b{i}", (object?)contact.Parm2 ?? DBNull.Value);
                        cmd.Parameters.AddWithValue($"@c{i}", (object?)contact.Parm3 ?? DBNull.Value);
                        cmd.Parameters.AddWithValue($"@e{i}", (object?)contact.Parm4 ?? DBNull.Value);
                        cmd.Parameters.AddWithValue($"@h{i}", (object?)contact.Parm5 ?? DBNull.Value);
                    }
                    cmd.CommandText = sb.ToString();
                    await cmd.ExecuteNonQueryAsync(ct);

                    // Recupera os IDs gerados para popular o cache e subsequentes updates
                    var findSb = new StringBuilder(@"
                        SELECT id, listaNomeId, fone, dddId FROM lista
                        WHERE delete_at IS NULL AND (");
                    // The multi-row INSERT returns only one LAST_INSERT_ID, so new ids are read
                    // back by list and phone. Any live row with the same listaNomeId and fone is
                    // also read, whatever its dddId. A read row is tied to the first queued entry
                    // whose list, DDD and phone match, with phone compared ignoring case. Each match
                    // records the id under that entry's phone key. Later rows for the same key
                    // then become updates instead of a second insert.
                    await using var findIds = new MySqlCommand(string.Empty, conn, tx);
                    // findIds is a separate command, so reusing the parameter names @ln and @f
                    // from the INSERT causes no clash.
                    for (int i = 0; i < pendingInserts.Count; i++)
                    {
                        if (i > 0) findSb.Append(" OR ");
                        findSb.Append($"(listaNomeId = @ln{i} AND fone = @f{i})");
                        findIds.Parameters.AddWithValue($"@ln{i}", pendingInserts[i].listaNomeId);
                        findIds.Parameters.AddWithValue($"@f{i}", pendingInserts[i].phone);
                    }
                    findSb.Append(')');
                    findIds.CommandText = findSb.ToString();
                    // The reader is scoped to this block, so it closes before the next statement
                    // runs on the connection.
                    await using var findReader = await findIds.ExecuteReaderAsync(ct);
                    while (await findReader.ReadAsync(ct))
                    {
                        var id = findReader.GetInt32("id");
                        var ln = findReader.GetInt32("listaNomeId");
                        var f = findReader.GetString("fone") ?? string.Empty;
                        int? d = findReader.IsDBNull(findReader.GetOrdinal("dddId")) ? null : findReader.GetInt32("dddId");
                        var idx = pendingInserts.FindIndex(p => p.listaNomeId == ln && p.contact.DddId == d && string.Equals(p.phone, f, StringComparison.OrdinalIgnoreCase));
                        if (idx >= 0)
                        {
                            var phoneKey = pendingInserts[idx].phoneKey;
                            contactIdByPhoneKey[phoneKey] = id;
                            // contactById also receives the new row with the queued values, so a
                            // later row that gives this id as ContatoId is treated as an existing
                            // contact.
                            contactById[id] = (pendingInserts[idx].groupId, pendingInserts[idx].listaNomeId, pendingInserts[idx].phone, pendingInserts[idx].contact.DddId, pendingInserts[idx].contact.Parm1, pendingInserts[idx].contact.Parm2, pendingInserts[idx].contact.Parm3, pendingInserts[idx].contact.Parm4, pendingInserts[idx].contact.Parm5);
                        }
                    }
                    // The queue is cleared only after the read-back, because the matching above
                    // needs the queued entries.
                    pendingInserts.Clear();
                }
            }

            foreach (var row in rows)
            {
                // Cancellation throws OperationCanceledException, which reaches the catch below
                // and rolls back all work done so far.
                ct.ThrowIfCancellationRequested();
                var reportCount = Interlocked.Increment(ref processedRows);
                if (reportCount % 25 == 0 || reportCount == rows.Count)
                    progress?.Report(Math.Min(99, reportCount * 100 / rows.Count));

                // Trimming makes names that differ only in surrounding spaces resolve to the same
                // group.
                var nomeGrupo = (row.GroupName ?? string.Empty).Trim();
                // A row with a blank group is skipped before any list or contact work. A row with
                // a blank list has already created or renamed its group before it is skipped at
                // step 4.
                if (string.IsNullOrWhiteSpace(nomeGrupo)) continue;

                // 3. Garantir grupo existe (cache → id → nome → INSERT)
                int gid;
                // Groups are resolved in this order: an id already resolved in this import, then
                // an existing group id of this assinatura, then a case-insensitive name match, and
                // finally a new INSERT. A GrupoId belonging to another assinatura is not in
                // groupNameById, so it falls through to the name lookup.
                if (row.GrupoId.HasValue && groupIdCache.TryGetValue(row.GrupoId.Value, out var cachedGid))
                {
                    gid = cachedGid;
                }
                else if (row.GrupoId.HasValue && groupNameById.TryGetValue(row.GrupoId.Value, out var existingName))
                {
                    gid = row.GrupoId.Value;
                    // Only a change beyond letter case triggers a rename; abc against a stored ABC
                    // counts as reused.
                    if (!string.Equals(existingName, nomeGrupo, StringComparison.OrdinalIgnoreCase))
                    {
                        await using var cmd = new MySqlCommand("UPDATE grupo SET nomeGrupo = @nome, update_at = NOW() WHERE id = @id AND assinaturaId = @aid", conn, tx);
                        cmd.Parameters.AddWithValue("@nome", nomeGrupo);
                        cmd.Parameters.AddWithValue("@id", gid);
                        cmd.Parameters.AddWithValue("@aid", assinaturaId);
                        await cmd.ExecuteNonQueryAsync(ct);
                        groupsUpdated++;
                        groupNameById[gid] = nomeGrupo;
                    }
                    else { groupsReused++; }
                    groupIdCache[row.GrupoId.Value] = gid;
                    // The new name is mapped to this id, but the old name's entry is not removed,
                    // so a later row that uses the old name still resolves to this group.
                    groupIdByName[nomeGrupo] = gid;
                }
                else if (groupIdByName.TryGetValue(nomeGrupo, out var byName))
                {
                    // A name match writes nothing, even when the row carried an unknown GrupoId;
                    // that GrupoId is then remembered as pointing to this group.
                    gid = byName;
                    if (row.GrupoId.HasValue) groupIdCache[row.GrupoId.Value] = gid;
                    groupsReused++;
                }
                else
                {
                    await using var cmd = new MySqlCommand(@"
                        INSERT INTO grupo (assinaturaId, nomeGrupo)
                        VALUES (@aid, @nome);
                        SELECT LAST_INSERT_ID();", conn, tx);
                    cmd.Parameters.AddWithValue("@aid", assinaturaId);
                    cmd.Parameters.AddWithValue("@nome", nomeGrupo);
                    // A new group is added to all three dictionaries, so later rows with the same
                    // name or GrupoId reuse it.
                    gid = Convert.ToInt32(await cmd.ExecuteScalarAsync(ct));
                    groupsCreated++;
                    if (row.GrupoId.HasValue) groupIdCache[row.GrupoId.Value] = gid;
                    groupIdByName[nomeGrupo] = gid;
                    groupNameById[gid] = nomeGrupo;
                }

                // 4. Garantir lista (listaNome) existe
                var nomeLista = (row.ListName ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(nomeLista)) continue;

                int lid;
                // List resolution follows the same order as groups, but names are matched only
                // within the resolved group, through the groupId|name key.
                if (row.ListaNomeId.HasValue && listaIdCache.TryGetValue(row.ListaNomeId.Value, out var cachedLid))
                {
                    lid = cachedLid;
                }
                else if (row.ListaNomeId.HasValue && listaMetaById.TryGetValue(row.ListaNomeId.Value, out var existingLista))
                {
                    lid = row.ListaNomeId.Value;
                    // The list row is updated when its name differs beyond case or when it sits in
                    // a different group. The row's group wins, so the list is moved to gid.
                    if (!string.Equals(existingLista.nomeLista, nomeLista, StringComparison.OrdinalIgnoreCase) || existingLista.grupoId != gid)
                    {
                        await using var cmd = new MySqlCommand("UPDATE listaNome SET nome = @nome, grupoId = @gid, update_at = NOW() WHERE id = @id AND assinaturaId = @aid AND delete_at IS NULL", conn, tx);
                        cmd.Parameters.AddWithValue("@nome", nomeLista);
                        cmd.Parameters.AddWithValue("@gid", gid);
                        cmd.Parameters.AddWithValue("@id", lid);
                        cmd.Parameters.AddWithValue("@aid", assinaturaId);
                        await cmd.ExecuteNonQueryAsync(ct);
                        listsUpdated++;
                        listaMetaById[lid] = (gid, nomeLista);
                    }
                    else { listsReused++; }
                    listaIdCache[row.ListaNomeId.Value] = lid;
                    // As with groups, the new key is added, and any earlier key for this list
                    // remains in listaIdByNomeGrupo.
                    listaIdByNomeGrupo[$"{gid}|{nomeLista}"] = lid;
                }
                else if (listaIdByNomeGrupo.TryGetValue($"{gid}|{nomeLista}", out var byNomeGrupo))
                {
                    // A name match within the group reuses the list without writing anything.
                    lid = byNomeGrupo;
                    if (row.ListaNomeId.HasValue) listaIdCache[row.ListaNomeId.Value] = lid;
                    listsReused++;
                }
                else
                {
                    // CreateListaNomeAsync inserts under the import's transaction, and the new
                    // list is then registered in all three dictionaries.
                    lid = await CreateListaNomeAsync(conn, tx, contaId, assinaturaId, gid, nomeLista, ct);
                    listsCreated++;
                    if (row.ListaNomeId.HasValue) listaIdCache[row.ListaNomeId.Value] = lid;
                    listaIdByNomeGrupo[$"{gid}|{nomeLista}"] = lid;
                    listaMetaById[lid] = (gid, nomeLista);
                }

                // 5. Inserir contato (ou marcar como update quando já existe)
                var contact = row.Contact;
                // A row without a contact still has its group and list resolved, so on its own it
                // can create or rename them.
                if (contact is null) continue;

                var phoneToUse = contact.Phone ?? string.Empty;
                int? existingPhoneContactId = null;

                // A ContatoId is honoured only when the cached contact sits in the same group and
                // list as this row. Blank phone and parm cells are then filled from the stored
                // contact, so an import that leaves those cells empty keeps the saved values. The
                // fill writes into row.Contact, so the caller's objects see the filled values too.
                if (row.ContatoId.HasValue && contactById.TryGetValue(row.ContatoId.Value, out var byIdExisting))
                {
                    if (byIdExisting.grupoId == gid && byIdExisting.listaNomeId == lid)
                    {
                        existingPhoneContactId = row.ContatoId.Value;
                        if (string.IsNullOrWhiteSpace(phoneToUse))
                            phoneToUse = byIdExisting.fone;
                        if (string.IsNullOrWhiteSpace(contact.Parm1))
                            contact.Parm1 = byIdExisting.parm1;
                        if (string.IsNullOrWhiteSpace(contact.Parm2))
                            contact.Parm2 = byIdExisting.parm2;
                        if (string.IsNullOrWhiteSpace(contact.Parm3))
                            contact.Parm3 = byIdExisting.parm3;
                        if (string.IsNullOrWhiteSpace(contact.Parm4))
                            contact.Parm4 = byIdExisting.parm4;
                        if (string.IsNullOrWhiteSpace(contact.Parm5))
                            contact.Parm5 = byIdExisting.parm5;
                    }
                    else
                    {
                        // A ContatoId that points elsewhere is dropped. Without a phone the row is
                        // skipped; with one it proceeds as a new contact and may still match by
                        // phone key below.
                        if (string.IsNullOrWhiteSpace(phoneToUse))
                        {
                            Log.Warning("Import: ContatoId {ContatoId} inválido/incompatível e sem telefone; linha ignorada.", row.ContatoId.Value);
                            continue;
                        }
                        Log.Warning("Import: ContatoId {ContatoId} inválido/incompatível; tratado como inclusão.", row.ContatoId.Value);
                    }
                }
                else if (row.ContatoId.HasValue && string.IsNullOrWhiteSpace(phoneToUse))
                {
                    Log.Warning("Import: ContatoId {ContatoId} inválido/incompatível e sem telefone; linha ignorada.", row.ContatoId.Value);
                    continue;
                }
                else if (row.ContatoId.HasValue)
                {
                    Log.Warning("Import: ContatoId {ContatoId} inválido/incompatível; tratado como inclusão.", row.ContatoId.Value);
                }

                if (!existingPhoneContactId.HasValue && !string.IsNullOrWhiteSpace(phoneToUse))
                {
                    // This is the fallback match by list, DDD id and phone, ignoring case, against
                    // both preloaded contacts and contacts inserted by earlier flushes. Rows still
                    // waiting in pendingInserts are not in this dictionary yet; they are merged at
                    // the pendingInserts check below.
                    var phoneKeyLookup = $"{lid}|{contact.DddId}|{phoneToUse}";
                    if (contactIdByPhoneKey.TryGetValue(phoneKeyLookup, out var contactIdCached))
                    {
                        existingPhoneContactId = contactIdCached;
                        if (contactById.TryGetValue(contactIdCached, out var cachedRow))
                        {
                            // Blank parms are filled from the matched contact, as in the ContatoId
                            // branch. The phone already matched, so it needs no fill.
                            if (string.IsNullOrWhiteSpace(contact.Parm1)) contact.Parm1 = cachedRow.parm1;
                            if (string.IsNullOrWhiteSpace(contact.Parm2)) contact.Parm2 = cachedRow.parm2;
                            if (string.IsNullOrWhiteSpace(contact.Parm3)) contact.Parm3 = cachedRow.parm3;
                            if (string.IsNullOrWhiteSpace(contact.Parm4)) contact.Parm4 = cachedRow.parm4;
                            if (string.IsNullOrWhiteSpace(contact.Parm5)) contact.Parm5 = cachedRow.parm5;
                        }
                    }
                }

                if (existingPhoneContactId.HasValue)
                {
                    // The cache entry is overwritten with the row's values, so a later row for the
                    // same contact fills its blanks from this row rather than from the database.
                    pendingUpdates.Add((existingPhoneContactId.Value, gid, lid, contact, phoneToUse));
                    contactsUpdated++;
                    contactById[existingPhoneContactId.Value] = (gid, lid, phoneToUse, contact.DddId, contact.Parm1, contact.Parm2, contact.Parm3, contact.Parm4, contact.Parm5);
                }
                else
                {
                    // Without a phone no insert key can be built, so the row is skipped without a
                    // warning.
                    if (string.IsNullOrWhiteSpace(phoneToUse))
                        continue;
                    var phoneKey = $"{lid}|{contact.DddId}|{phoneToUse}";

                    // A second row with the same key before the next flush replaces the queued
                    // contact but keeps the first entry's group, list and key, and it is counted
                    // as an update. For example, two rows for list 12, DDD id 3 and phone 99999999
                    // add one insert and one update to the counters but write a single row.
                    var existingPending = pendingInserts.FindIndex(p => string.Equals(p.phoneKey, phoneKey, StringComparison.OrdinalIgnoreCase));
                    if (existingPending >= 0)
                    {
                        pendingInserts[existingPending] = (pendingInserts[existingPending].groupId, pendingInserts[existingPending].listaNomeId, contact, phoneToUse, pendingInserts[existingPending].phoneKey);
                        contactsUpdated++;
                        continue;
                    }
                    else
                    {
                        pendingInserts.Add((gid, lid, contact, phoneToUse, phoneKey));
                        contactsInserted++;
                    }
                }

                // Flush automático a cada 100 registros pendentes para limitar memória e parâmetros por SQL
                if (pendingUpdates.Count >= 100 || pendingInserts.Count >= 100)
                {
                    // Either queue reaching 100 entries flushes both queues.
                    await FlushPendingAsync();
                }
            }

            // Envia lotes restantes e commita
            await FlushPendingAsync();
            // The 100 percent report comes after the last flush but before the commit, so it can
            // precede a commit that fails.
            progress?.Report(100);
            await tx.CommitAsync(ct);

            // The summary log entry is written only after a successful commit.
            Log.Information(
                "Importação concluída para assinatura {AssinaturaId}: {GroupsCreated}G criados, {GroupsUpdated}G atualizados, {GroupsReused}G reutilizados, {ListsCreated}L criadas, {ListsUpdated}L atualizadas, {ListsReused}L reutilizadas, {ContactsInserted}C inseridos, {ContactsUpdated}C atualizados",
                assinaturaId, groupsCreated, groupsUpdated, groupsReused, listsCreated, listsUpdated, listsReused, contactsInserted, contactsUpdated);

            actionTimer.Complete();
            return (groupsCreated, groupsUpdated, groupsReused, listsCreated, listsUpdated, listsReused, contactsInserted, contactsUpdated);
        }
        catch
        {
            // Rollback discards every group, list and contact write made by the import; the
            // dictionaries are local and disappear with the call.
            await tx.RollbackAsync(ct);
            throw;
        }
    }
}
