/*
 * Checks that getAllSetting returns the SETTING row and that a second call sees a direct database
 * update. Changed columns are put back afterwards.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace CustomerLibrary.Tests;

[Collection("module")]
public class SettingsTests(ModuleFixture module)
{
    [Fact]
    public async Task GetAllSetting_answers_the_SETTING_row_and_follows_its_changes()
    {
        var client = module.CreateClient();
        var before = await client.GetFromJsonAsync<JsonElement>("/api/v1/getAllSetting");
        // The update goes straight to the database, so the second call shows the endpoint rereads
        // the row.
        module.Sql("UPDATE SETTING SET EnableShippingAddress = 1, CompanyType = 'B2B'");
        try
        {
            var after = await client.GetFromJsonAsync<JsonElement>("/api/v1/getAllSetting");

            Assert.Equal("ok", before.GetProperty("status").GetString());
            // The result is itself a JSON string, so it must be parsed a second time.
            var seeded = JsonDocument.Parse(before.GetProperty("result").GetString()!).RootElement;
            Assert.Equal("AS01002", seeded.GetProperty("SundryDebtors").GetString());
            Assert.Equal(0, seeded.GetProperty("EnableShippingAddress").GetInt32());
            var changed = JsonDocument.Parse(after.GetProperty("result").GetString()!).RootElement;
            Assert.Equal(1, changed.GetProperty("EnableShippingAddress").GetInt32());
            Assert.Equal("B2B", changed.GetProperty("CompanyType").GetString());
        }
        finally
        {
            // Restoring the seeded values in finally keeps other tests in the collection on the
            // defaults, even when an assertion fails.
            module.Sql("UPDATE SETTING SET EnableShippingAddress = 0, CompanyType = 'B2C'");
        }
    }
}
