/*
 * Tests the PO terms-and-conditions endpoints: numbering on save, edits, single and multi fetches,
 * the paged list with filters, and label validation. The Save helper posts a new term, checks the
 * status, then finds its ID by label. The numbering checks read the sequence row in RMD_SEQUENCES
 * directly.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace CustomerLibrary.Tests;

[Collection("module")]
public class TermsAndConditionsTests(ModuleFixture module)
{
    /// <summary>
    /// Unwraps the payload from the response envelope.
    /// </summary>
    static JsonElement Result(JsonElement response) => response.GetProperty("result");

    async Task<int> Save(string label, string text)
    {
        var saved = await module.Post("/api/v1/savePOTermsAndConditions", new { mode = "new", data = new { Label = label, TermsAndConditions = text } });
        Assert.Equal("ok", saved.GetProperty("status").GetString());
        // The lookup by label expects each test to use labels no other term has.
        return module.Scalar<int>("SELECT ID FROM PO_TermsAndConditions WHERE Label = @label", new { label });
    }

    [Fact]
    public async Task Terms_are_numbered_on_save_edited_and_read_back()
    {
        int payment = await Save("Payment", "Net 30 days");
        int delivery = await Save("Delivery", "Ex works");
        // Edit mode needs the ID to find the row it replaces.
        await module.Post("/api/v1/savePOTermsAndConditions", new { mode = "edit", data = new { ID = delivery, Label = "Delivery", TermsAndConditions = "Free on board" } });

        var all = Result(await module.Get("/api/v1/getPOTermsAndConditions")).EnumerateArray().ToList();
        var one = Result(await module.Get($"/api/v1/getPOTermsAndConditionsByID?id={delivery}"));
        var several = Result(await module.Get($"/api/v1/getMultiplePOTermsAndConditions?termsAndConditionIds={payment},{delivery}")).EnumerateArray().ToList();

        // Consecutive saves take consecutive IDs.
        Assert.Equal(payment + 1, delivery);
        // The sequence row holds the next ID to hand out: with payment 7 and delivery 8, CurNo is
        // 9.
        Assert.Equal(delivery + 1, module.Scalar<int>("SELECT CurNo FROM RMD_SEQUENCES WHERE VNAME = 'TermsCondition'"));
        Assert.Contains(all, t => t.GetProperty("id").GetInt32() == payment && t.GetProperty("termsAndConditions").GetString() == "Net 30 days");
        Assert.Equal("Free on board", one.GetProperty("termsAndConditions").GetString());
        // The multi endpoint names the text termConditions, unlike termsAndConditions elsewhere.
        // Rows are sorted by ID first, since the response order is not part of the check.
        Assert.Equal(["Net 30 days", "Free on board"], several.OrderBy(t => t.GetProperty("id").GetInt32()).Select(t => t.GetProperty("termConditions").GetString()));
    }

    [Fact]
    public async Task Terms_paged_list_pages_and_filters()
    {
        await Save("Warranty A", "One year");
        int warrantyB = await Save("Warranty B", "Two years");
        await Save("Packing", "Boxed");
        // The full list order is the reference the paged results are compared with.
        var ids = Result(await module.Get("/api/v1/getPOTermsAndConditions")).EnumerateArray().Select(t => t.GetProperty("id").GetInt32()).ToList();

        // Page 2 of size 2 skips two rows: with 5 terms it returns the third and fourth, while
        // totalCount still counts all 5.
        var page = Result(await module.Get("/api/v1/getPOTermsAndConditionsPagedList?currentPage=2&maxResultCount=2&sort=&filters="));
        // The lowercase value "warranty" matches both Warranty labels, so the filter ignores case
        // and does not need the full label.
        var filtered = Result(await module.Get("/api/v1/getPOTermsAndConditionsPagedList?currentPage=1&maxResultCount=10&sort=&filters=" + Uri.EscapeDataString("[{\"Field\":\"LABEL\",\"Value\":\"warranty\"}]")));
        // With two filters both must hold: the label match keeps two rows, and the ID keeps only
        // Warranty B.
        var labelAndId = Result(await module.Get("/api/v1/getPOTermsAndConditionsPagedList?currentPage=1&maxResultCount=10&sort=&filters="
            + Uri.EscapeDataString($"[{{\"Field\":\"LABEL\",\"Value\":\"warranty\"}},{{\"Field\":\"ID\",\"Value\":\"{warrantyB}\"}}]")));

        Assert.Equal(ids.Count, page.GetProperty("totalCount").GetInt32());
        Assert.Equal(ids.Skip(2).Take(2), page.GetProperty("items").EnumerateArray().Select(t => t.GetProperty("ID").GetInt32()));
        Assert.Equal(2, filtered.GetProperty("totalCount").GetInt32());
        Assert.Equal(["Warranty A", "Warranty B"], filtered.GetProperty("items").EnumerateArray().Select(t => t.GetProperty("Label").GetString()));
        Assert.Equal(["Warranty B"], labelAndId.GetProperty("items").EnumerateArray().Select(t => t.GetProperty("Label").GetString()));
    }

    [Fact]
    public async Task A_term_without_a_label_is_refused()
    {
        // The data has no Label, so the save must be refused with a 400 and the validation
        // message.
        var response = await module.CreateClient().PostAsJsonAsync("/api/v1/savePOTermsAndConditions", new { mode = "new", data = new { TermsAndConditions = "No label" } });

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("Label cannot be empty.", await response.Content.ReadAsStringAsync());
    }
}
