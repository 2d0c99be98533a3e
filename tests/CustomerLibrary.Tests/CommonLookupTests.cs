/*
 * Tests the shared lookup routes end to end: each test seeds rows with module.Sql, calls a route
 * through module.Get or module.Post, and reads the rows from the JSON result array. The fixture
 * and its database last across tests, which the "module" collection runs one at a time. So seeded
 * rows remain for later tests, and every SETTING flag switched on is switched back off in a
 * finally block.
 */
using System.Text.Json;

namespace CustomerLibrary.Tests;

[Collection("module")]
public class CommonLookupTests(ModuleFixture module)
{
    /// <summary>
    /// Gives each row's field as text: a string as its value and a number as its raw JSON text, so
    /// numeric columns compare as strings too; result must be an array.
    /// </summary>
    static List<string?> Values(JsonElement response, string field) =>
        response.GetProperty("result").EnumerateArray().Select(r => r.GetProperty(field).ToString()).ToList();

    [Fact]
    public async Task GetDivisionList_limits_to_the_company_only_with_multi_company_on()
    {
        // HO is not seeded here, so it must already exist; the own-company list below expects BR1
        // and HO but not XB1, so the request counts as company DEMO.
        module.Sql("INSERT INTO DIVISION (INITIAL, NAME, COMID) VALUES ('BR1', 'Branch One', 'DEMO'), ('XB1', 'Other Company Branch', 'OTHER')");

        // Read before the switch, so with multi-company off and no showAllDivision, divisions of
        // every company are expected.
        var all = Values(await module.Get("/api/v1/getDivisionList"), "INITIAL");
        module.Sql("UPDATE SETTING SET EnableMultiCompany = 1");
        try
        {
            var own = Values(await module.Get("/api/v1/getDivisionList?showAllDivision=0"), "INITIAL");
            var shown = Values(await module.Get("/api/v1/getDivisionList?showAllDivision=1"), "INITIAL");

            // Superset, so divisions already in the shared database do not fail it; own is sorted
            // first so the route's row order does not matter.
            Assert.Superset(new HashSet<string?> { "HO", "BR1", "XB1" }, all.ToHashSet());
            Assert.Equal(["BR1", "HO"], own.Order());
            Assert.Contains("XB1", shown);
        }
        finally
        {
            module.Sql("UPDATE SETTING SET EnableMultiCompany = 0");
        }
    }

    /// <summary>
    /// Each case seeds two rows and names the JSON field the route answers them under, which need
    /// not be the column name: getAreaDetail answers AREA_NAME as AREANAME.
    /// </summary>
    [Theory]
    [InlineData("getCategoryWiseConfiguration", "INSERT INTO VARIANTWISE_CONFIGURATION_MASTER (ID, CATEGORY, VARIANT) VALUES (1, 'Shoes', 'Size'), (2, 'Shirts', 'Colour')", "VARIANT", "Size,Colour")]
    [InlineData("getMemberSchemeList", "INSERT INTO MEMBERSCHEME (SCHEMEID, SCHEMENAME) VALUES ('S1', 'Silver'), ('S2', 'Gold')", "SCHEMENAME", "Silver,Gold")]
    [InlineData("getAreaDetail", "INSERT INTO tblArea (AREA_ID, AREA_NAME) VALUES (1, 'Baneshwor'), (2, 'Patan')", "AREANAME", "Baneshwor,Patan")]
    [InlineData("getDistrict", "INSERT INTO DISTRICT_MASTER (DISTRICT_ID, DISTRICT_NAME) VALUES (1, 'Kathmandu'), (2, 'Lalitpur')", "DISTRICT_NAME", "Kathmandu,Lalitpur")]
    public async Task Plain_lists_answer_their_rows(string route, string seed, string field, string expected)
    {
        module.Sql(seed);

        var response = await module.Get("/api/v1/" + route);

        Assert.Equal("ok", response.GetProperty("status").GetString());
        // The returned values are the superset here: both seeded values must come back, while rows
        // other tests left in the table may come too.
        Assert.Subset(Values(response, field).ToHashSet(), expected.Split(',').ToHashSet<string?>());
    }

    [Fact]
    public async Task GetContractPriceList_answers_only_active_prices()
    {
        // The STATUS 0 row is the one the route must leave out.
        module.Sql("INSERT INTO CONTRACTPRICEMASTER (CMID, PRICENAME, STATUS) VALUES (1, 'Wholesale', 1), (2, 'Retail', 1), (3, 'Old', 0)");

        var response = await module.Get("/api/v1/getContractPriceList");

        var prices = Values(response, "PRICENAME");
        Assert.Subset(prices.ToHashSet(), new HashSet<string?> { "Wholesale", "Retail" });
        Assert.DoesNotContain("Old", prices);
    }

    [Fact]
    public async Task GetSalesmanList_limits_to_the_division_only_with_waste_management_on()
    {
        // ram works in HO and hari in BR2; SM3 is inactive and so is never expected.
        module.Sql(@"INSERT INTO USERPROFILES (UNAME, DIVISION) VALUES ('ram', 'HO'), ('hari', 'BR2');
                     INSERT INTO SALESMAN (SALESMANID, NAME, username, STATUS) VALUES ('SM1', 'Ram', 'ram', 1), ('SM2', 'Hari', 'hari', 1), ('SM3', 'Gone', 'ram', 0)");

        var active = Values(await module.Get("/api/v1/getSalesmanList?division=HO"), "SALESMANID");
        module.Sql("UPDATE SETTING SET EnableWasteMgtFeatures = 1");
        try
        {
            var division = Values(await module.Get("/api/v1/getSalesmanList?division=HO"), "SALESMANID");

            // Exact lists, so order and any other active salesman count: without the setting the
            // division parameter is ignored and both active salesmen come back, with it only SM1,
            // whose user is in HO.
            Assert.Equal(["SM1", "SM2"], active);
            Assert.Equal(["SM1"], division);
        }
        finally
        {
            module.Sql("UPDATE SETTING SET EnableWasteMgtFeatures = 0");
        }
    }

    [Fact]
    public async Task GetPartyCategory_answers_the_types_categories_and_the_shared_ones()
    {
        // A NULL PTYPE is a category for every party type, so asking for C gives Corporate and
        // Agency but not the V-only Importer.
        module.Sql("INSERT INTO ORGANIZATION_TYPE_MASTER (OrgTypeCode, OrgTypeName, PTYPE) VALUES ('PC1', 'Corporate', 'C'), ('PC2', 'Importer', 'V'), ('PC3', 'Agency', NULL)");

        var response = await module.Get("/api/v1/getPartyCategory?pType=C");

        var names = Values(response, "CategoryName");
        Assert.Contains("Corporate", names);
        Assert.Contains("Agency", names);
        Assert.DoesNotContain("Importer", names);
    }

    [Fact]
    public async Task SavePartyCategory_numbers_new_categories_and_refuses_empty_and_taken_names()
    {
        // Runs in order: the two new names get codes DEMO-1 and DEMO-2 in save order with admin as
        // CreateBy, while the empty name and the repeat of Retail Chain are refused, each with its
        // message in result.
        var first = await module.Post("/api/v1/savePartyCategory", new { categoryName = "Retail Chain" });
        var second = await module.Post("/api/v1/savePartyCategory", new { categoryName = "Distributor" });
        var empty = await module.Post("/api/v1/savePartyCategory", new { categoryName = "" });
        var taken = await module.Post("/api/v1/savePartyCategory", new { categoryName = "Retail Chain" });

        Assert.Equal("ok", first.GetProperty("status").GetString());
        Assert.Equal("ok", second.GetProperty("status").GetString());
        Assert.Equal("DEMO-1", module.Scalar<string>("SELECT OrgTypeCode FROM ORGANIZATION_TYPE_MASTER WHERE OrgTypeName = 'Retail Chain'"));
        Assert.Equal("DEMO-2", module.Scalar<string>("SELECT OrgTypeCode FROM ORGANIZATION_TYPE_MASTER WHERE OrgTypeName = 'Distributor'"));
        Assert.Equal("admin", module.Scalar<string>("SELECT CreateBy FROM ORGANIZATION_TYPE_MASTER WHERE OrgTypeName = 'Distributor'"));
        Assert.Equal("Category Name is required", empty.GetProperty("result").GetString());
        Assert.Equal("Category Name: Retail Chain is already registered", taken.GetProperty("result").GetString());
    }

    [Fact]
    public async Task CheckDuplicatevatno_marks_a_registered_VAT_number()
    {
        module.Sql("INSERT INTO RMD_ACLIST (ACID, ACNAME, VATNO) VALUES ('PAVAT1', 'Vat Holder', '301234567')");

        // A taken VAT number gives result DUPLICATE; a free one gives status ok with a null
        // result.
        var taken = await module.Get("/api/v1/checkDuplicatevatno?vatno=301234567");
        var free = await module.Get("/api/v1/checkDuplicatevatno?vatno=999999999");

        Assert.Equal("DUPLICATE", taken.GetProperty("result").GetString());
        Assert.Equal("ok", free.GetProperty("status").GetString());
        Assert.Equal(JsonValueKind.Null, free.GetProperty("result").ValueKind);
    }
}
