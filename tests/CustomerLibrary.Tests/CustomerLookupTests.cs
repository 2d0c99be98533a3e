/*
 * Tests the customer lookup routes against parties saved through the real save route. Save returns
 * result2, whose acid is the RMD_ACLIST account and custId the MEMBERSHIP id, and each route is
 * then queried by one or the other. Data stays in the shared database between tests, so assertions
 * look for the test's own names or filter on a prefix. Any setting switched on is switched back
 * off in a finally block.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace CustomerLibrary.Tests;

[Collection("module")]
public class CustomerLookupTests(ModuleFixture module)
{
    /// <summary>
    /// Returns only result2, which carries the new acid and custId.
    /// </summary>
    async Task<JsonElement> Save(string pType, string name, string mobile, object? extra = null, object? account = null) =>
        (await module.SaveParty("add", ModuleFixture.Party(pType, name, mobile, extra, account: account))).GetProperty("result2");

    static JsonElement Result(JsonElement response) => response.GetProperty("result");
    /// <summary>
    /// field defaults to CUSTNAME; a row whose field is not a string makes GetString throw.
    /// </summary>
    static List<string?> Names(JsonElement rows, string field = "CUSTNAME") => rows.EnumerateArray().Select(r => r.GetProperty(field).GetString()).ToList();

    [Fact]
    public async Task GetAllCustomerPaged_pages_filters_and_sorts_the_customers()
    {
        foreach (var (name, mobile) in new[] { ("Zen Paged A", "9822000001"), ("Zen Paged B", "9822000002"), ("Zen Paged C", "9822000003") })
            await Save("C", name, mobile);

        // sort and filters are JSON arrays sent escaped in the query string; page 1 of size 2,
        // sorted by CUSTNAME descending and filtered on Zen Paged, gives C then B of the three
        // matches, while totalCount still counts all three.
        var page = Result(await module.Get("/api/v1/getAllCustomerPaged?ptype=C&currentPage=1&maxResultCount=2&path=&status=&sort="
            + Uri.EscapeDataString("[{\"Field\":\"CUSTNAME\",\"Dir\":\"desc\"}]") + "&filters=" + Uri.EscapeDataString("[{\"Field\":\"CUSTNAME\",\"Value\":\"Zen Paged\"}]")));

        Assert.Equal(3, page.GetProperty("totalCount").GetInt32());
        // Names are trimmed, so trailing spaces in the returned CUSTNAME do not fail the test.
        Assert.Equal(["Zen Paged C", "Zen Paged B"], Names(page.GetProperty("items")).Select(n => n!.Trim()));
    }

    [Fact]
    public async Task GetAllCustomerPaged_keeps_its_conditions_with_waste_management_on()
    {
        var kept = await Save("C", "Waste Kept", "9822000011");
        var gone = await Save("C", "Waste Gone", "9822000012");
        // Waste Gone is deleted by its custId, which deactivates it, before the setting goes on;
        // with the setting on, the list must still leave it out and still apply the name filter.
        await module.CreateClient().PostAsync($"/api/v1/deleteCustomer/C?acid={gone.GetProperty("custId").GetString()}", null);
        module.Sql("UPDATE SETTING SET EnableWasteMgtFeatures = 1");
        try
        {
            // The filter Waste with a trailing space matches both saved names, so only the
            // deactivation can drop Waste Gone.
            var page = Result(await module.Get("/api/v1/getAllCustomerPaged?ptype=C&currentPage=1&maxResultCount=50&sort=&path=&status=&filters="
                + Uri.EscapeDataString("[{\"Field\":\"CUSTNAME\",\"Value\":\"Waste \"}]")));

            Assert.Equal(["Waste Kept"], Names(page.GetProperty("items")).Select(n => n!.Trim()));
            Assert.Equal(kept.GetProperty("custId").GetString(), page.GetProperty("items")[0].GetProperty("CUSTID").GetString());
        }
        finally
        {
            module.Sql("UPDATE SETTING SET EnableWasteMgtFeatures = 0");
        }
    }

    [Fact]
    public async Task GetAllCustomer_lists_the_vendors_and_those_below_a_path()
    {
        // Adds vendor group PAGIM under PAG01 with its acidPath, so a vendor saved with parent
        // PAGIM falls below that path.
        module.Sql(@"INSERT INTO RMD_ACLIST (ACID, ACNAME, PARENT, TYPE, ACTYPE, PType, acidPath) VALUES ('PAGIM', 'Importers', 'PAG01', 'G', 'PA', 'V', 'AC\PA\PAG01\PAGIM\')");
        await Save("V", "List Vendor One", "9822000021");
        await Save("V", "List Importer", "9822000022", account: new { pType = "V", type = "A", parent = "PAGIM" });

        // An empty path lists every vendor; path PAGIM lists only the vendors below that group,
        // which must be exactly List Importer.
        var all = Names(Result(await module.Get("/api/v1/getAllCustomer?ptype=V&isAccounts=0&path=")));
        var importers = Names(Result(await module.Get("/api/v1/getAllCustomer?ptype=V&isAccounts=0&path=PAGIM")));

        Assert.Contains("List Vendor One", all);
        Assert.Contains("List Importer", all);
        Assert.Equal(["List Importer"], importers);
    }

    [Fact]
    public async Task GetMainSubLedgerPaged_lists_the_accounts_that_carry_sub_ledgers()
    {
        // Only accounts with HASSUBLEDGER 1 should be listed.
        module.Sql(@"INSERT INTO RMD_ACLIST (ACID, ACNAME, PARENT, TYPE, ACTYPE, HASSUBLEDGER) VALUES
                     ('EXSL1', 'Project Costs', 'EX', 'A', 'EX', 1), ('EXSL2', 'Site Costs', 'EX', 'A', 'EX', 1), ('EXSL3', 'Plain Costs', 'EX', 'A', 'EX', 0)");

        var page = Result(await module.Get("/api/v1/getMainSubLedgerPaged/A?currentPage=1&maxResultCount=10&sort=&filters="));

        var names = Names(page.GetProperty("items"));
        Assert.Contains("Project Costs", names);
        Assert.Contains("Site Costs", names);
        Assert.DoesNotContain("Plain Costs", names);
        // totalCount equals the item count only while every such account fits on the page of ten.
        Assert.Equal(names.Count, page.GetProperty("totalCount").GetInt32());
    }

    [Fact]
    public async Task CheckTransaction_tells_whether_an_account_has_transactions()
    {
        var used = await Save("V", "Trn Vendor", "9822000031");
        var customer = await Save("C", "Trn Customer", "9822000032");
        // The transaction row points at the customer's acid, yet the customer is checked by custId
        // below, so for ptype C the route must go from the member to its account; the vendor,
        // checked by acid, has no rows.
        module.Sql("INSERT INTO RMD_TRNTRAN (VCHRNO, A_ACID, DRAMNT) VALUES ('SI9', @acid, 10)", new { acid = customer.GetProperty("acid").GetString() });

        var vendor = Result(await module.Get($"/api/v1/checkTransaction?acid={used.GetProperty("acid").GetString()}&ptype=V"));
        var member = Result(await module.Get($"/api/v1/checkTransaction?acid={customer.GetProperty("custId").GetString()}&ptype=C"));

        Assert.False(vendor.GetBoolean());
        Assert.True(member.GetBoolean());
    }

    [Fact]
    public async Task GetContractPriceInPartyMaster_answers_the_partys_active_price()
    {
        module.Sql("INSERT INTO CONTRACTPRICEMASTER (CMID, PRICENAME, STATUS) VALUES (21, 'Dealer Price', 1)");
        // contractPrice 21 must match the CMID seeded above for the price name to be found.
        var party = await Save("C", "Priced Customer", "9822000041", new { ledgerStatus = 1, contractPrice = 21 });

        var price = Result(await module.Get($"/api/v1/getContractPriceInPartyMaster?acid={party.GetProperty("acid").GetString()}"));

        Assert.Equal("Dealer Price", price.GetProperty("priceName").GetString());
    }

    [Fact]
    public async Task A_profile_loaded_and_saved_back_keeps_its_fields()
    {
        var saved = await Save("C", "Round Trip", "9822000051", new { ledgerStatus = 1, province = "Gandaki", creditDays = 15 });
        var acid = saved.GetProperty("acid").GetString();
        var custId = saved.GetProperty("custId").GetString();
        // MAPID is set straight in the table so the reload can show that customerType.mapId
        // survives a save.
        module.Sql("UPDATE RMD_ACLIST SET MAPID = 'C' WHERE ACID = @acid", new { acid });

        var loaded = Result(await module.Get($"/api/v1/getAllCustomerById?ptype=C&acid={custId}"));
        // The edit is built from the loaded JSON, with additionalInfo and customerType passed on
        // as they came, so the reload shows a load and save lose none of the name, province,
        // creditDays, mapId or the parent PAG02 that customers get.
        var resaved = await module.Post("/api/v1/saveCustomerProfile", new
        {
            mode = "edit",
            data = new
            {
                acid,
                custId,
                customerName = loaded.GetProperty("custName").GetString(),
                address = loaded.GetProperty("address").GetString(),
                mobile = loaded.GetProperty("mobileNo").GetString(),
                status = 1,
                isCustomerLedger = loaded.GetProperty("hasLedger").GetInt32(),
                AdditionalInfo = loaded.GetProperty("additionalInfo"),
                customerPartyAccount = loaded.GetProperty("customerType")
            }
        });
        var reloaded = Result(await module.Get($"/api/v1/getAllCustomerById?ptype=C&acid={custId}"));

        Assert.Equal("ok", resaved.GetProperty("status").GetString());
        Assert.Equal("Round Trip", reloaded.GetProperty("custName").GetString());
        Assert.Equal("Gandaki", reloaded.GetProperty("additionalInfo").GetProperty("province").GetString());
        Assert.Equal(15, reloaded.GetProperty("additionalInfo").GetProperty("creditDays").GetInt32());
        Assert.Equal("C", reloaded.GetProperty("customerType").GetProperty("mapId").GetString());
        Assert.Equal("PAG02", reloaded.GetProperty("customerType").GetProperty("parent").GetString());
    }

    [Fact]
    public async Task Municipalities_and_their_streets_are_listed()
    {
        // Streets come only from detail rows of municipality 11 and are expected in the order
        // Durbar Marg, Suryabinayak; WM3's street belongs to municipality 12.
        module.Sql(@"INSERT INTO WasteManagement.Municipalities (ID, NAME) VALUES (11, 'Bhaktapur'), (12, 'Madhyapur Thimi');
                     INSERT INTO WasteManagement.tblCustomerDetailInfo (CustomerId, Municipality, Street) VALUES ('WM1', 11, 'Durbar Marg'), ('WM2', 11, 'Suryabinayak'), ('WM3', 12, 'Bode')");

        // Municipalities come as rows with a NAME field, streets as a plain array of strings.
        var municipalities = Names(Result(await module.Get("/api/v1/getMunicipalities")), "NAME");
        var streets = Result(await module.Get("/api/v1/getStreets?municipality=11")).EnumerateArray().Select(s => s.GetString()).ToList();

        Assert.Contains("Bhaktapur", municipalities);
        Assert.Contains("Madhyapur Thimi", municipalities);
        Assert.Equal(["Durbar Marg", "Suryabinayak"], streets);
    }

    [Fact]
    public async Task GetCustomerRateInfo_answers_the_rates_newest_first_with_BS_dates()
    {
        // DATEMITI pairs each AD date with its BS date; rate 901 runs from the first pair to the
        // second, and 902 starts at the second with no end.
        module.Sql(@"INSERT INTO DATEMITI (AD, MITI) VALUES ('2026-01-01', '2082-09-17'), ('2026-07-01', '2083-03-17');
                     INSERT INTO WasteManagement.tblCustomerRate (customerId, RateID, rate, effectiveFrom_AD, effectiveUpto_AD) VALUES
                     ('HOPA901', 901, 250, '2026-01-01', '2026-07-01'), ('HOPA901', 902, 425.50, '2026-07-01', NULL)");

        var rates = Result(await module.Get("/api/v1/getCustomerRateInfo?customerId=HOPA901")).EnumerateArray().ToList();

        // Newest first means 902 (425.50) then 901 (250); the new rate's start and the old rate's
        // end are both 2026-07-01, so both read 2083-03-17.
        Assert.Equal([425.5m, 250m], rates.Select(r => r.GetProperty("rate").GetDecimal()));
        Assert.Equal("2083-03-17", rates[0].GetProperty("effectiveFrom_BS").GetString());
        Assert.Equal("2083-03-17", rates[1].GetProperty("effectiveUpto_BS").GetString());
    }

    [Fact]
    public async Task GetDueSummary_answers_from_the_waste_management_service()
    {
        // Seeds a due of 1200.5 for HOPA902 through module.Servers; HOPA903 gets none.
        await module.Servers.PostAsJsonAsync("api/dues", new { customerId = "HOPA902", amount = 1200.5m });

        var due = Result(await module.Get("/api/v1/GetDueSummary?customerId=HOPA902"));
        var none = Result(await module.Get("/api/v1/GetDueSummary?customerId=HOPA903"));

        Assert.True(due.GetProperty("hasDue").GetBoolean());
        // The amount is shown with a thousands separator and two decimals: 1200.5 becomes
        // 1,200.50.
        Assert.Equal("Due amount: 1,200.50", due.GetProperty("message").GetString());
        Assert.False(none.GetProperty("hasDue").GetBoolean());
    }
}
