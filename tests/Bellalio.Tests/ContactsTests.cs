/*
 * Drives the Listas screen's operations through ContactListRepository and ContactXlsxService, each
 * test on a fresh account so group and list names never collide. The first test walks the manual
 * path: group, then list, then the DDD id lookup, the duplicate check and the insert or update,
 * and finally delete. The XLSX test builds a sheet with ClosedXML, previews it against the current
 * groups, lists and contacts, imports the preview's rows, exports the result and re-imports that
 * export. The column labels from GetParametersAsync are passed to both preview and export, so the
 * sheet headers follow the account's renamed labels.
 */
using Bellalio.Models;
using Bellalio.Services;
using ClosedXML.Excel;
using Xunit;

namespace Bellalio.Tests;

/// <summary>
/// The "Listas" screen's jobs through ContactListRepository and ContactXlsxService, called in the
/// order and form RecipientsViewModel uses, on a fresh account's DEMONSTRACAO subscription.
/// </summary>
public sealed class ContactsTests : IDisposable
{
    /// <summary>
    /// Holds the XLSX files built and exported by the tests, and is deleted with its contents on
    /// Dispose.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("bellalio-contacts-").FullName;
    /// <summary>
    /// One repository serves every call; each call is scoped by the subscription id passed in.
    /// </summary>
    private readonly ContactListRepository _repo = new();

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private static async Task<IAccountService> NewAccountAsync() => (await TestAccounts.CreateAsync()).Service;

    [Fact]
    public async Task GroupListAndContacts_AreCreatedEditedAndDeleted()
    {
        var account = await NewAccountAsync();
        // A new account has a current subscription, so the Value access is expected to succeed.
        var aid = account.CurrentAssinaturaId!.Value;

        // AddGroupAsync / AddListAsync
        Assert.False(await _repo.GroupExistsAsync(aid, "CLIENTES"));
        var groupId = await _repo.InsertGroupAsync(aid, "CLIENTES");
        Assert.True(groupId > 0);
        Assert.True(await _repo.GroupExistsAsync(aid, "CLIENTES"));
        // Passing the group's own id excludes it from the check, so keeping its own name is not a
        // duplicate.
        Assert.False(await _repo.GroupExistsAsync(aid, "CLIENTES", groupId)); // renaming to its own name
        Assert.False(await _repo.ListExistsAsync(aid, "VIP"));
        var listaNomeId = await _repo.CreateListAsync(groupId, aid, "VIP");
        var list = Assert.Single(await _repo.GetListsAsync(aid));
        // GetListsAsync returns GroupId as a string, which is why the expected value is
        // groupId.ToString().
        Assert.Equal((listaNomeId, groupId.ToString(), "CLIENTES"), (list.ListaNomeId, list.GroupId, list.GroupName));

        // AddContactAsync: the DDD id, the duplicate check, then the insert
        var ddd11 = (await account.GetDddIdAsync("11"))!.Value;
        // The duplicate check works on the DDD's table id, so the same phone under DDD 21 does not
        // count as a duplicate of the DDD 11 contact.
        var ddd21 = (await account.GetDddIdAsync("21"))!.Value;
        Assert.False(await _repo.PhoneExistsWithDddAsync(aid, groupId, listaNomeId, ddd11, "987654321"));
        await _repo.InsertContactAsync(new Contact { Name = "ANA SOUZA", Phone = "987654321", Parm1 = "Centro" }, listaNomeId, groupId, aid, ddd11);
        Assert.True(await _repo.PhoneExistsWithDddAsync(aid, groupId, listaNomeId, ddd11, "987654321"));
        Assert.False(await _repo.PhoneExistsWithDddAsync(aid, groupId, listaNomeId, ddd21, "987654321"));

        var contact = Assert.Single(await _repo.GetContactsAsync(aid));
        Assert.Equal(("ANA SOUZA", "11", "CLIENTES", "VIP", listaNomeId, "Centro"),
            (contact.Name, contact.Ddd, contact.Group, contact.List, contact.ListaNomeId, contact.Parm1));

        // EditContactAsync: the duplicate check leaves the contact itself out
        Assert.False(await _repo.PhoneExistsWithDddAsync(aid, groupId, listaNomeId, ddd21, "912345678", int.Parse(contact.Id)));
        // UpdateContactAsync returns a result with Success and Reason instead of a bool.
        var updated = await _repo.UpdateContactAsync(
            new Contact { Id = contact.Id, Name = "ANA LIMA", Phone = "912345678", Parm2 = "Ouro" }, listaNomeId, groupId, aid, ddd21);
        Assert.True(updated.Success);
        contact = Assert.Single(await _repo.GetContactsAsync(aid));
        // Parm1 was not set in the update and reads back null, so the update writes every field
        // instead of only those given.
        Assert.Equal(("ANA LIMA", "21", "912345678", null, "Ouro"), (contact.Name, contact.Ddd, contact.Phone, contact.Parm1, contact.Parm2));

        // DeleteGroupAsync is refused while the group has lists
        Assert.Equal(1, await _repo.CountListsInGroupAsync(groupId, aid));

        // DeleteContactAsync
        Assert.True(await _repo.DeleteContactAsync(int.Parse(contact.Id), aid));
        Assert.Empty(await _repo.GetContactsAsync(aid));
        Assert.False(await _repo.DeleteContactAsync(int.Parse(contact.Id), aid));
        Assert.Equal(1, await _repo.CountListsInGroupAsync(groupId, aid)); // its list, now empty, still holds the group
    }

    [Fact]
    public async Task UpdateContact_RefusesAListOfAnotherGroup()
    {
        var account = await NewAccountAsync();
        var aid = account.CurrentAssinaturaId!.Value;
        var g1 = await _repo.InsertGroupAsync(aid, "UM");
        var g2 = await _repo.InsertGroupAsync(aid, "DOIS");
        var l1 = await _repo.CreateListAsync(g1, aid, "L1");
        var l2 = await _repo.CreateListAsync(g2, aid, "L2");
        var ddd = await account.GetDddIdAsync("11");
        var id = await _repo.InsertContactAsync(new Contact { Name = "BRUNO", Phone = "987654321" }, l1, g1, aid, ddd);

        // l2 belongs to g2 but is passed with g1. The update reports ListNotInGroup, while an
        // insert with the same mismatch throws InvalidOperationException.
        var result = await _repo.UpdateContactAsync(new Contact { Id = id.ToString(), Name = "BRUNO", Phone = "987654321" }, l2, g1, aid, ddd);
        Assert.Equal(ContactUpdateFailure.ListNotInGroup, result.Reason);
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _repo.InsertContactAsync(new Contact { Name = "CARLA", Phone = "987654322" }, l2, g1, aid, ddd));
    }

    [Fact]
    public async Task ColumnLabels_AreRenamed()
    {
        var account = await NewAccountAsync();
        var aid = account.CurrentAssinaturaId!.Value;

        // A new subscription starts with the labels Parm1 to Parm5; UpdateParametersAsync returns
        // true and the new names read back.
        Assert.Equal(("Parm1", "Parm2", "Parm3", "Parm4", "Parm5"), await _repo.GetParametersAsync(aid));
        Assert.True(await _repo.UpdateParametersAsync(aid, "Cidade", "Plano", "Vencimento", "Valor", "Vendedor"));
        Assert.Equal(("Cidade", "Plano", "Vencimento", "Valor", "Vendedor"), await _repo.GetParametersAsync(aid));
    }

    [Fact]
    public async Task Xlsx_ImportsNewGroupsListsAndContacts_ThenExportsThemBack()
    {
        var account = await NewAccountAsync();
        var aid = account.CurrentAssinaturaId!.Value;
        var xlsx = new ContactXlsxService(account);
        // Renaming the first label to Cidade makes the sheet's ninth header map to Parm1.
        await _repo.UpdateParametersAsync(aid, "Cidade", "Parm2", "Parm3", "Parm4", "Parm5");
        var (h1, h2, h3, h4, h5) = await _repo.GetParametersAsync(aid);

        var file = Path.Combine(_dir, "contatos.xlsx");
        using (var wb = new XLWorkbook())
        {
            var ws = wb.Worksheets.Add("Contatos");
            // Blank id cells mark new groups, lists and contacts. Ana's "98765-4321" shows a
            // hyphen is accepted and stored without it, and Davi's five-digit "12345" is the
            // invalid row.
            string[][] rows =
            [
                ["grupoId", "grupo", "listaNomeId", "nomeLista", "contatoId", "nomeContato", "ddd", "fone", "Cidade"],
                ["", "Vendas", "", "Vip", "", "Ana Souza", "11", "98765-4321", "Santos"],
                ["", "Vendas", "", "Vip", "", "Bruno Dias", "11", "987654322", ""],
                ["", "Suporte", "", "Geral", "", "Carla Reis", "21", "912345678", "Rio"],
                ["", "Suporte", "", "Geral", "", "Davi Melo", "21", "12345", ""],
            ];
            for (var r = 0; r < rows.Length; r++)
                for (var c = 0; c < rows[r].Length; c++)
                    ws.Cell(r + 1, c + 1).Value = rows[r][c];
            wb.SaveAs(file);
        }

        // ImportContactsAsync: preview against the current data, then the import of its rows
        var preview = await xlsx.PreviewAsync(file, await _repo.GetGroupsAsync(aid), await _repo.GetListsAsync(aid),
            await _repo.GetContactsAsync(aid), h1, h2, h3, h4, h5);
        // There are four data rows, three valid and one invalid. The error says "Linha 5" because
        // the header is sheet row 1, which puts Davi on row 5.
        Assert.False(preview.IsFatalError);
        Assert.Equal((4, 3, 1), (preview.TotalRecords, preview.ValidCount, preview.InvalidCount));
        Assert.Contains(preview.Errors, e => e.StartsWith("Linha 5:") && e.Contains("telefone inválido"));
        // The valid rows need two new groups, two new lists and three new contacts.
        Assert.Equal((2, 2, 3), (preview.GroupsToCreate, preview.ListsToCreate, preview.ContactsToInsert));

        // ImportAsync takes the preview's rows, and its counts match the preview's plan.
        var counts = await _repo.ImportAsync(aid, preview.Rows);
        Assert.Equal((2, 2, 3, 0), (counts.GroupsInserted, counts.ListsInserted, counts.ContactsInserted, counts.ContactsUpdated));

        var groups = await _repo.GetGroupsAsync(aid);
        var lists = await _repo.GetListsAsync(aid);
        var contacts = await _repo.GetContactsAsync(aid);
        // Names come back upper-cased and the groups are sorted by name.
        Assert.Equal(["SUPORTE", "VENDAS"], groups.Select(g => g.Name));
        Assert.Equal(3, contacts.Count);
        var ana = Assert.Single(contacts, c => c.Name == "ANA SOUZA");
        Assert.Equal(("987654321", "11", "VENDAS", "VIP", "Santos"), (ana.Phone, ana.Ddd, ana.Group, ana.List, ana.Parm1));
        // The invalid row was left out of the import.
        Assert.DoesNotContain(contacts, c => c.Name == "DAVI MELO");

        // ExportAllContactsAsync, read back
        var export = Path.Combine(_dir, "exportacao.xlsx");
        // The export uses the same column layout as the import: 2 group, 4 list, 5 contact id, 6
        // name, 7 DDD, 8 phone and 9 the first label. It has one header row and three contacts,
        // four rows in all.
        await xlsx.ExportAsync(export, groups, lists, contacts, h1, h2, h3, h4, h5);
        using (var wb = new XLWorkbook(export))
        {
            var ws = wb.Worksheet(1);
            Assert.Equal("Cidade", ws.Cell(1, 9).GetString());
            var anaRow = ws.RowsUsed().Single(r => r.Cell(6).GetString() == "ANA SOUZA");
            Assert.Equal(("VENDAS", "VIP", ana.Id, "11", "987654321", "Santos"),
                (anaRow.Cell(2).GetString(), anaRow.Cell(4).GetString(), anaRow.Cell(5).GetString(),
                 anaRow.Cell(7).GetString(), anaRow.Cell(8).GetString(), anaRow.Cell(9).GetString()));
            Assert.Equal(4, ws.RowsUsed().Count());
        }

        // The exported file imports back as updates of the same contacts
        var again = await xlsx.PreviewAsync(export, groups, lists, contacts, h1, h2, h3, h4, h5);
        // The exported rows carry existing ids, so previewing them again plans three updates and
        // nothing new.
        Assert.Equal((3, 0, 0, 0), (again.ContactsToUpdate, again.ContactsToInsert, again.GroupsToCreate, again.InvalidCount));
        var recount = await _repo.ImportAsync(aid, again.Rows);
        Assert.Equal((0, 0, 3), (recount.GroupsInserted, recount.ContactsInserted, recount.ContactsUpdated));
        // Re-importing updated the contacts in place without duplicating them.
        Assert.Equal(3, (await _repo.GetContactsAsync(aid)).Count);
    }
}
