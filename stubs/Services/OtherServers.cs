// Stand-in for the other servers this module calls over HTTP: the branch sync server, which keeps
// the parties and users posted to it, the loyalty app, which numbers new members, and the
// waste-management service, which answers a customer's dues from the dues it holds. Start: dotnet run --project stubs/Services -- --urls http://127.0.0.1:5090
using System.Collections.Concurrent;
using System.Text.Json;

namespace ServicesStandIn;

public static class OtherServers
{
    public static async Task Main(string[] args) => await Build(args).RunAsync();

    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();

        // Branch sync server: the parties by ACID and the users, as posted.
        var parties = new ConcurrentDictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        var users = new ConcurrentQueue<JsonElement>();
        app.MapPost("/api/syncPartyMasterToBranchDatabase", (JsonElement body) =>
        {
            var data = body.GetProperty("data");
            var acid = data.GetProperty("partyAccount").GetProperty("ACID").GetString()!;
            parties[acid] = data;
            return Results.Ok(new { status = "ok", result = acid });
        });
        app.MapGet("/api/syncedParties/{acid}", (string acid) => parties.TryGetValue(acid, out var party) ? Results.Ok(party) : Results.NotFound());
        app.MapPost("/api/syncUserMasterToBranchDatabase", (JsonElement body) =>
        {
            users.Enqueue(body.GetProperty("data").GetProperty("user"));
            return Results.Ok(new { status = "ok", result = users.Count });
        });
        app.MapGet("/api/syncedUsers", () => users.ToArray());

        // Loyalty app: every new member gets the next number of its own sequence.
        int members = 0;
        app.MapPost("/api/loyalty/newMember", (JsonElement member) => Results.Ok(new { status = "ok", result = "LM" + Interlocked.Increment(ref members) }));

        // Waste-management service: the dues recorded per customer.
        var dues = new ConcurrentDictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        app.MapPost("/api/dues", (JsonElement due) =>
        {
            var customerId = due.GetProperty("customerId").GetString()!;
            return Results.Ok(new { status = "ok", result = dues.AddOrUpdate(customerId, due.GetProperty("amount").GetDecimal(), (_, total) => total + due.GetProperty("amount").GetDecimal()) });
        });
        app.MapGet("/GetDueSummary", (string customerId) =>
        {
            var amount = dues.GetValueOrDefault(customerId);
            return Results.Ok(new { status = "ok", result = new { hasDue = amount > 0, message = amount > 0 ? $"Due amount: {amount:N2}" : "No dues." } });
        });

        return app;
    }
}
