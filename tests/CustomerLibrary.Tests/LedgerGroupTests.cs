/*
 * Exercises the ledger group endpoints of the module host against the company database shared by
 * the collection: tree queries, paged and filtered lists, Excel exports, and adding and editing a
 * group. Rows inserted through module.Sql are never removed, so later tests in the collection see
 * them. Payloads are read from the result property, and exports arrive as base64 workbooks that
 * Sheet turns into rows keyed by header text. The save test also waits, through Synced and
 * ModuleFixture.Eventually, for the sync post and the cache write that the module makes after it
 * answers.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using ClosedXML.Excel;
using GrpcCacheClientHelper;
using GrpcCacheClientHelper.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace CustomerLibrary.Tests;

[Collection("module")]
public class LedgerGroupTests(ModuleFixture module)
{
    /// <summary>
    /// GetProperty throws KeyNotFoundException when a response has no result property.
    /// </summary>
    static JsonElement Result(JsonElement response) => response.GetProperty("result");

    /// <summary>
    /// Walks nodes depth-first with each node before its descendants, so [AT{children:[AT01]},
    /// LB{children:[]}] yields AT, AT01, LB. Every node must carry a children array, even an empty
    /// one, or GetProperty throws.
    /// </summary>
    static IEnumerable<JsonElement> Flatten(JsonElement nodes) =>
        nodes.EnumerateArray().SelectMany(n => Flatten(n.GetProperty("children")).Prepend(n));

    [Fact]
    public async Task GetAccountParentTree_answers_the_child_groups_with_hasChild()
    {
        var response = await module.Get("/api/v1/getAccountParentTree?parent=BS");

        // ToDictionary throws if the same acid appears twice among the children of BS.
        var groups = Result(response).EnumerateArray().ToDictionary(g => g.GetProperty("acid").GetString()!, g => g.GetProperty("hasChild").GetInt32());
        Assert.Equal(1, groups["AT"]);
        Assert.Equal(1, groups["LB"]);
        // AS01002 has no child groups, so the answer is an empty array rather than an error.
        Assert.Equal(0, (await module.Get("/api/v1/getAccountParentTree?parent=AS01002")).GetProperty("result").GetArrayLength());
    }

    [Fact]
    public async Task GetAccountTree_links_the_groups_under_their_roots_and_under_a_path()
    {
        // The acidPath runs through BS and AT, so the new group must appear both under the AT root
        // and under the BS path.
        module.Sql(@"INSERT INTO RMD_ACLIST (ACID, ACNAME, PARENT, TYPE, ACTYPE, acidPath) VALUES ('AT01', 'Fixed Assets', 'AT', 'G', 'AT', 'BS\AT\AT01\')");

        var whole = Result(await module.Get("/api/v1/getAccountTree?path="));
        var underBalanceSheet = Result(await module.Get("/api/v1/getAccountTree?path=BS"));

        // Superset only requires these five roots; the tree may hold more.
        Assert.Superset(new HashSet<string?> { "AT", "LB", "IN", "EX", "PA" }, whole.EnumerateArray().Select(n => n.GetProperty("acid").GetString()).ToHashSet());
        var assets = whole.EnumerateArray().Single(n => n.GetProperty("acid").GetString() == "AT");
        // Single fails unless AT has exactly one child group at this point.
        var fixedAssets = assets.GetProperty("children").EnumerateArray().Single();
        Assert.Equal("AT01", fixedAssets.GetProperty("acid").GetString());
        // Each child carries its parent as a nested object, including the parent's acname.
        Assert.Equal("Assets", fixedAssets.GetProperty("parent").GetProperty("acname").GetString());
        // Order sorts the ids, so the check does not depend on the order of the response.
        Assert.Equal(["AT", "LB"], underBalanceSheet.EnumerateArray().Select(n => n.GetProperty("acid").GetString()).Order());
        Assert.Contains(Flatten(underBalanceSheet), n => n.GetProperty("acid").GetString() == "AT01");
    }

    [Fact]
    public async Task Ledger_group_lists_page_and_find_the_groups()
    {
        // Requests page 2 with 2 rows per page, sorted by ACNAME ascending. If the sorted names
        // were A, B, C, D, E, this page would hold C and D, which is what Skip(2).Take(2)
        // reproduces below.
        var paged = Result(await module.Get("/api/v1/getLedgerGroupsPaged?currentPage=2&maxResultCount=2&sort=" + Uri.EscapeDataString("[{\"Field\":\"ACNAME\",\"Dir\":\"asc\"}]") + "&filters=&path="));
        // The filter value Liab is expected to match only the Liabilities group.
        var filtered = Result(await module.Get("/api/v1/getLedgerGroupsPaged?currentPage=1&maxResultCount=10&sort=&filters=" + Uri.EscapeDataString("[{\"Field\":\"ACNAME\",\"Value\":\"Liab\"}]") + "&path="));
        var list = Result(await module.Get("/api/v1/getLedgerGroups?path="));
        var one = Result(await module.Get("/api/v1/getLedgerGroup?acid=LB"));

        var names = list.EnumerateArray().Select(g => g.GetProperty("acname").GetString()!).ToList();
        Assert.Contains("Assets", names);
        Assert.DoesNotContain("Sundry Debtors", names);
        // totalCount must equal the unpaged list, so paging counts the same set that
        // getLedgerGroups returns.
        Assert.Equal(names.Count, paged.GetProperty("totalCount").GetInt32());
        // The expected order uses case-insensitive ordinal sorting, which the endpoint's ACNAME
        // sort must agree with.
        Assert.Equal(names.Order(StringComparer.OrdinalIgnoreCase).Skip(2).Take(2), paged.GetProperty("records").EnumerateArray().Select(r => r.GetProperty("acname").GetString()));
        Assert.Equal(["Liabilities"], filtered.GetProperty("records").EnumerateArray().Select(r => r.GetProperty("acname").GetString()));
        Assert.Equal("Balance Sheet", one.GetProperty("parentacname").GetString());
    }

    [Fact]
    public async Task Ledger_exports_are_workbooks_of_the_chosen_rows()
    {
        // Inserts two accounts under EX and two subledgers, so the export checks have known rows
        // to find.
        module.Sql(@"INSERT INTO RMD_ACLIST (ACID, ACNAME, ACCODE, PARENT, TYPE, ACTYPE) VALUES ('EXHO90', 'Rent', 'R1', 'EX', 'A', 'EX'), ('EXHO91', 'Wages', 'W1', 'EX', 'A', 'EX');
                     INSERT INTO RMD_SUBLEDGER_ACLIST (SL_ACID, SL_ACNAME) VALUES ('SL90', 'Project X'), ('SL91', 'Project Y')");

        // The list type goes in a nested data.data string and picks between account and subledger
        // exports.
        var accounts = Sheet(await module.Post("/api/v1/getAllLegerList", new { data = new { data = "Account" } }));
        var subledgers = Sheet(await module.Post("/api/v1/getAllLegerList", new { data = new { data = "Subledger" } }));
        var filtered = Sheet(await module.Post("/api/v1/getLedgerByFilter", new { data = new { FILTER = "Account", SUBGROUP = "EX" } }));
        // Adding ACID to the same filter narrows the export to that single account.
        var oneOfGroup = Sheet(await module.Post("/api/v1/getLedgerByFilter", new { data = new { FILTER = "Account", SUBGROUP = "EX", ACID = "EXHO91" } }));

        // For Rent, the main group column shows the name of its EX parent group, Expenses.
        Assert.Contains(["Expenses", "Rent"], accounts.Select(r => new[] { r["A/C MAIN GROUP"], r["A/C NAME"] }));
        Assert.Contains("Project Y", subledgers.Select(r => r["SUBLEDGER NAME"]));
        // Exactly Rent and Wages must be exported, so EX must hold no other accounts when this
        // runs.
        Assert.Equal(["Rent", "Wages"], filtered.Select(r => r["A/C NAME"]).Order());
        Assert.Equal(["Wages"], oneOfGroup.Select(r => r["A/C NAME"]));
    }

    static List<Dictionary<string, string>> Sheet(JsonElement response)
    {
        // Decodes the base64 result into a workbook and reads its sheet named header; RangeUsed
        // returns null on an empty sheet, and the ! then lets the next call throw.
        using var workbook = new XLWorkbook(new MemoryStream(Convert.FromBase64String(Result(response).GetString()!)));
        var rows = workbook.Worksheet("header").RangeUsed()!.RowsUsed().ToList();
        // The first used row supplies the column names.
        var header = rows[0].Cells().Select(c => c.GetString()).ToList();
        // Cell indexes inside a row range are 1-based, hence i + 1. Duplicate header texts would
        // make ToDictionary throw.
        return rows.Skip(1).Select(r => header.Select((h, i) => (h, v: r.Cell(i + 1).GetString())).ToDictionary(x => x.h, x => x.v)).ToList();
    }

    [Fact]
    public async Task SaveNewLedgerGroup_adds_edits_and_syncs_the_group()
    {
        // Reads the Account counter before adding, defaulting to 1 when no row exists. The new
        // acid must be EXHO followed by this number, and the counter must then rise by one.
        int number = module.Scalar<int>("SELECT ISNULL((SELECT CurNo FROM RMD_SEQUENCES WHERE VNAME = 'Account'), 1)");
        // The cast throws unless the registered write-through service is an InMemoryAccountCache.
        var cache = (InMemoryAccountCache)module.Services.GetRequiredService<IGrpcCacheWriteThroughService>();
        var added = await module.Post("/api/v1/saveNewLedgerGroup", new { mode = "add", data = new { ACNAME = "Office Expenses", PARENT = "EX", ACTYPE = "EX", TYPE = "G" } });
        // Goes through the raw client, because Post returns only the body and the status code is
        // needed here.
        var duplicate = await module.CreateClient().PostAsJsonAsync("/api/v1/saveNewLedgerGroup", new { mode = "add", data = new { ACNAME = "Office Expenses", PARENT = "EX", ACTYPE = "EX", TYPE = "G" } });
        var acid = added.GetProperty("result2").GetProperty("acid").GetString()!;
        // Waits first for the sync server and then for the cache to hold the new name, since both
        // are written after the response.
        await Synced(acid, "Office Expenses");
        await ModuleFixture.Eventually(() => Task.FromResult(cache.Accounts.TryGetValue(acid, out var a) && a.Acname == "Office Expenses" ? a : null));
        // MarkInactive = 1 is expected to store ACTIVATE as 0, both in the table and in the cached
        // account.
        var edited = await module.Post("/api/v1/saveNewLedgerGroup", new { mode = "edit", data = new { ACID = acid, ACNAME = "Office Costs", PARENT = "EX", ACTYPE = "EX", TYPE = "G", MarkInactive = 1 } });

        Assert.Equal($"EXHO{number}", acid);
        Assert.Equal("Ledger Group Has Been Created Successfully", Result(added).GetString());
        // The group's path is its parent's PL\EX\ prefix with its own acid and a trailing
        // backslash appended.
        Assert.Equal(@$"PL\EX\{acid}\", module.Scalar<string>("SELECT acidPath FROM RMD_ACLIST WHERE ACID = @acid", new { acid }));
        Assert.Equal(number + 1, module.Scalar<int>("SELECT CurNo FROM RMD_SEQUENCES WHERE VNAME = 'Account'"));
        Assert.Equal(HttpStatusCode.BadRequest, duplicate.StatusCode);
        Assert.Contains("Duplicate Account Name", await duplicate.Content.ReadAsStringAsync());
        Assert.Equal("ok", edited.GetProperty("status").GetString());
        Assert.Equal(0, module.Scalar<int>("SELECT ACTIVATE FROM RMD_ACLIST WHERE ACID = @acid", new { acid }));
        Assert.Equal("HO", (await Synced(acid, "Office Costs")).GetProperty("INITIAL").GetString());
        var cached = await ModuleFixture.Eventually(() => Task.FromResult(cache.Accounts.TryGetValue(acid, out var a) && a.Acname == "Office Costs" ? a : null));
        Assert.Equal(0, cached.Activate);
    }

    /// <summary>The party as the branch sync server last received it, once it carries the name.</summary>
    async Task<JsonElement> Synced(string acid, string name) => (await ModuleFixture.Eventually(async () =>
    {
        // Polls the other servers for the party the module posted under this acid.
        var party = await module.Servers.GetAsync($"api/syncedParties/{acid}");
        // On a failed request, body stays a default JsonElement whose ValueKind is Undefined, and
        // it counts as not yet arrived.
        var body = party.IsSuccessStatusCode ? await party.Content.ReadFromJsonAsync<JsonElement>() : default;
        // Only a body whose ACNAME already equals the wanted name ends the wait, so a stale copy
        // from before an edit keeps it polling.
        return body.ValueKind == JsonValueKind.Object && body.GetProperty("partyAccount").GetProperty("ACNAME").GetString() == name ? (JsonElement?)body : null;
    })).Value;
}
