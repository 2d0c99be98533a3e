/*
 * Starts, in this order, a TDS server loaded from the db scripts, an in-process OtherServers web
 * app and a redis-server process, each on its own loopback port. It then writes a private content
 * root holding an edited appsettings.json and a DbConnection.txt that point at them, and
 * WebApplicationFactory hosts Program from there. The SQL server must come first because the
 * master and company tables are then updated with the chosen address and the other servers' URL.
 * Every class in the module collection shares one instance, and test parallelization is turned off
 * for the assembly, so tests reach the same databases one at a time. Dispose stops everything and
 * deletes the work folder.
 */
using System.Data.SqlClient;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.Builder;
using ServicesStandIn;
using SqlServerStandIn;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CustomerLibrary.Tests;

/// <summary>
/// The SQL Server stand-in on a free port with fresh databases from db/, the other servers' stand-in
/// on another, a redis-server of its own on a third, and host/ pointed at them.
/// </summary>
public sealed class ModuleFixture : WebApplicationFactory<Program>
{
    /// <summary>
    /// Computed once per test run by FindRoot, walking up from the test binaries.
    /// </summary>
    public static readonly string Root = FindRoot();
    /// <summary>
    /// A unique temporary folder per fixture holding the database files and the host content root.
    /// Dispose deletes it.
    /// </summary>
    readonly string _work = Path.Combine(Path.GetTempPath(), "customerlibrary-tests-" + Guid.NewGuid().ToString("N"));
    readonly TdsServer _sql;
    readonly WebApplication _servers;
    readonly System.Diagnostics.Process _redis;

    public string Redis { get; }

    /// <summary>The other servers' stand-in, for reading back what the module sent it.</summary>
    public HttpClient Servers { get; }

    public string CompanyDb { get; }

    public ModuleFixture()
    {
        // Asks for port 0 and reads the port actually used back from _sql.Port.
        _sql = TdsServer.Start(0, Path.Combine(_work, "data"), [Path.Combine(Root, "db", "MasterDb.sql"), Path.Combine(Root, "db", "DemoCompany.sql")]);
        var server = $"127.0.0.1,{_sql.Port}";
        using (var master = new SqlConnection($"Data Source={server};Initial Catalog=MasterDb;User ID=sa;Password=;Encrypt=false"))
        {
            // Every COMPANY_DATABASE_INFO row gets this server's address, which the scripts cannot
            // know ahead of time.
            master.Execute("UPDATE COMPANY_DATABASE_INFO SET SERVERNAME = @server", new { server });
        }
        CompanyDb = $"Data Source={server};Initial Catalog=DemoCompany;User ID=sa;Password=;Encrypt=false";
        // Binds port 0, so the real URL is known only from Urls after StartAsync.
        _servers = OtherServers.Build(["--urls", "http://127.0.0.1:0"]);
        _servers.StartAsync().GetAwaiter().GetResult();
        // The trailing slash lets relative paths such as api/syncedParties/... extend the base
        // address instead of replacing its last segment.
        Servers = new HttpClient { BaseAddress = new Uri(_servers.Urls.First() + "/") };
        // The SETTING table gets the other servers' URL, so this has to run after they have
        // started.
        Sql("UPDATE SETTING SET SaveSalesTranBaseUrl = @url, LoyaltySyncInfo = @loyalty", new
        {
            url = Servers.BaseAddress!.ToString(),
            loyalty = JsonSerializer.Serialize(new { NewMemberEndPoint = Servers.BaseAddress + "api/loyalty/newMember" })
        });
        Redis = $"127.0.0.1:{FreePort()}";
        // --save with an empty value and --appendonly no turn off Redis persistence, so the
        // process writes nothing to disk.
        _redis = System.Diagnostics.Process.Start("redis-server", ["--bind", "127.0.0.1", "--port", Redis.Split(':')[1], "--save", "", "--appendonly", "no"])!;
        var contentRoot = Path.Combine(_work, "host");
        Directory.CreateDirectory(contentRoot);
        // Copies the repository's appsettings.json with the Redis and WasteMgmtUrl values
        // replaced; the original file is not changed.
        var settings = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(Path.Combine(Root, "host", "appsettings.json")))!;
        settings["OutboxSettings"]!["RedisConnectionString"] = Redis;
        settings["WasteMgmtUrl"] = Servers.BaseAddress!.ToString();
        File.WriteAllText(Path.Combine(contentRoot, "appsettings.json"), settings.ToJsonString());
        // Doubled braces in the interpolated string emit literal JSON braces.
        File.WriteAllText(Path.Combine(contentRoot, "DbConnection.txt"), $"{{\"SERVER\":\"{server}\",\"DATABASE\":\"MasterDb\",\"USER\":\"sa\",\"PASSWORD\":\"\"}}");
        ContentRoot = contentRoot;
    }

    string ContentRoot { get; }

    /// <summary>
    /// Runs when the host is first built, on the first CreateClient, by which time the constructor
    /// has written the content root.
    /// </summary>
    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseContentRoot(ContentRoot).UseEnvironment("Development");
    }

    /// <summary>
    /// GetFromJsonAsync throws on a non-success status, whereas Post below reads the body whatever
    /// the status.
    /// </summary>
    public async Task<JsonElement> Get(string url) => await CreateClient().GetFromJsonAsync<JsonElement>(url);

    public async Task<JsonElement> Post(string url, object? body)
    {
        var response = await CreateClient().PostAsJsonAsync(url, body);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>A party as saveCustomerProfile takes it: active, with a ledger account.</summary>
    public static object Party(string pType, string name, string mobile, object? extra = null, string acid = "", string? custId = null, object? account = null) => new
    {
        acid,
        custId,
        customerName = name,
        address = "Kathmandu",
        mobile,
        vatNo = pType == "V" ? "60" + mobile[^7..] : null,
        isCustomerLedger = 1,
        status = 1,
        AdditionalInfo = extra ?? new { ledgerStatus = 1 },
        customerPartyAccount = account ?? new { pType, type = "A", city = "Kathmandu" }
    };

    /// <summary>
    /// Wraps mode and data in the request shape that saveCustomerProfile takes.
    /// </summary>
    public async Task<JsonElement> SaveParty(string mode, object data) => await Post("/api/v1/saveCustomerProfile", new { mode, data });

    /// <summary>Runs SQL on the company database, as a test's own setup.</summary>
    public int Sql(string sql, object? param = null)
    {
        using var con = new SqlConnection(CompanyDb);
        // Opens a fresh connection per call and returns the number of affected rows.
        return con.Execute(sql, param);
    }

    /// <summary>Waits for what the module sends after answering (sync posts, cache writes).</summary>
    public static async Task<T> Eventually<T>(Func<Task<T?>> probe)
    {
        // Probes up to 50 times, 100 ms apart, so it gives up after about 5 seconds plus the time
        // spent probing. For a value-type T, T? is T itself and never null, so callers use a
        // nullable type such as JsonElement?.
        for (int i = 0; i < 50; i++)
        {
            var value = await probe();
            if (value != null) return value;
            await Task.Delay(100);
        }
        // Reached only after every probe has returned null.
        throw new TimeoutException("nothing arrived");
    }

    public T Scalar<T>(string sql, object? param = null)
    {
        using var con = new SqlConnection(CompanyDb);
        // Returns the first column of the first row, converted to T.
        return con.ExecuteScalar<T>(sql, param);
    }

    public static int FreePort()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        // The port is released before it is returned, so the caller binds it later.
        listener.Stop();
        return port;
    }

    static string FindRoot()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "CustomerLibrary.slnx"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }

    protected override void Dispose(bool disposing)
    {
        // Stops the module host first, while the servers it talks to are still running, and only
        // then shuts those down.
        base.Dispose(disposing);
        _servers.StopAsync().GetAwaiter().GetResult();
        _sql.Dispose();
        _redis.Kill();
        // Drops pooled connections to the stopped SQL server before the folder holding its data is
        // deleted.
        SqlConnection.ClearAllPools();
        // An IOException while deleting is ignored and leaves the folder behind.
        try { Directory.Delete(_work, true); } catch (IOException) { }
    }
}

/// <summary>
/// Classes marked Collection("module") share one ModuleFixture, which is built once and disposed
/// after their last test.
/// </summary>
[CollectionDefinition("module")]
public class ModuleCollection : ICollectionFixture<ModuleFixture>;
