/*
 * Exercises the sub-ledger endpoints. New sub-ledgers get IDs of "SL" plus the next number, and
 * duplicate names are refused. Edits must show up in the list and the by-ID lookup, along with
 * main ledger names. Deletion is refused while transaction rows name the sub-ledger.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace CustomerLibrary.Tests;

[Collection("module")]
public class SubLedgerTests(ModuleFixture module)
{
    [Fact]
    public async Task Sub_ledgers_are_numbered_listed_found_and_edited()
    {
        // Predicts the next ID: SUBSTRING from position 3 drops the "SL" prefix, and the highest
        // number plus one is taken, or 1 on an empty table; with SL12 highest, next is 13, so the
        // first save should be SL13.
        int next = module.Scalar<int>("SELECT ISNULL(MAX(CAST(SUBSTRING(SL_ACID, 3, 20) AS INT)) + 1, 1) FROM RMD_SUBLEDGER_ACLIST");
        var first = await module.Post("/api/v1/saveNewSubLedger", new { mode = "add", data = new { SL_ACNAME = "Site Alpha", PAN_NO = "600111222", HASMAINGROUP = 1, MainLedgerId = "EX" } });
        var second = await module.Post("/api/v1/saveNewSubLedger", new { mode = "add", data = new { SL_ACNAME = "Site Beta" } });
        // A plain client is used so the refused request's status code and body can be read.
        var duplicate = await module.CreateClient().PostAsJsonAsync("/api/v1/saveNewSubLedger", new { mode = "add", data = new { SL_ACNAME = "Site Alpha" } });
        // The save response spells the key sL_ACID, while the list and lookup use the column names
        // as stored.
        var betaId = second.GetProperty("result").GetProperty("sL_ACID").GetString();
        // The edit renames Site Beta to Site Gamma and adds a PAN, so the list must show the new
        // values under the same ID.
        await module.Post("/api/v1/saveNewSubLedger", new { mode = "edit", data = new { SL_ACID = betaId, SL_ACNAME = "Site Gamma", PAN_NO = "600333444" } });

        var all = (await module.Get("/api/v1/getAllSubLeger")).GetProperty("result").EnumerateArray().ToList();
        // Alpha was saved first, so its ID is SL{next}.
        var alpha = (await module.Get($"/api/v1/getSubLegerById?id=SL{next}")).GetProperty("result");

        Assert.Equal($"SL{next}", first.GetProperty("result").GetProperty("sL_ACID").GetString());
        Assert.Equal($"SL{next + 1}", betaId);
        Assert.Equal(HttpStatusCode.BadRequest, duplicate.StatusCode);
        Assert.Contains("Duplicate Sub Ledger Name Detected", await duplicate.Content.ReadAsStringAsync());
        Assert.Contains(all, s => s.GetProperty("SL_ACNAME").GetString() == "Site Gamma" && s.GetProperty("PANNO").GetString() == "600333444");
        // MainLedgerId "EX" must come back as the main ledger name "Expenses".
        Assert.Contains(all, s => s.GetProperty("SL_ACNAME").GetString() == "Site Alpha" && s.GetProperty("mainLedgerName").GetString() == "Expenses");
        Assert.Equal("600111222", alpha.GetProperty("PAN_NO").GetString());
        Assert.Equal("Expenses", alpha.GetProperty("MainLedgerName").GetString());
    }

    [Fact]
    public async Task DeleteSubLeger_is_refused_while_transactions_name_it()
    {
        // SL80 is named by journal row JV1 in RMD_TRNTRAN while SL81 is not, so only SL81 may be
        // deleted.
        module.Sql(@"INSERT INTO RMD_SUBLEDGER_ACLIST (SL_ACID, SL_ACNAME) VALUES ('SL80', 'Used Site'), ('SL81', 'Unused Site');
                     INSERT INTO RMD_TRNTRAN (VCHRNO, A_ACID, SL_ACID, DRAMNT) VALUES ('JV1', 'EX', 'SL80', 100)");

        var used = await module.CreateClient().PostAsync("/api/v1/deleteSubLeger?id=SL80", null);
        var unused = await module.CreateClient().PostAsync("/api/v1/deleteSubLeger?id=SL81", null);

        Assert.Equal(HttpStatusCode.BadRequest, used.StatusCode);
        Assert.Contains("Cannot delete SubLedgers with transactions.", await used.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.OK, unused.StatusCode);
        // After both calls, the refused SL80 stays listed and the deleted SL81 is gone.
        var active = (await module.Get("/api/v1/getAllSubLeger")).GetProperty("result").EnumerateArray().Select(s => s.GetProperty("SL_ACID").GetString()).ToList();
        Assert.Contains("SL80", active);
        Assert.DoesNotContain("SL81", active);
    }
}
