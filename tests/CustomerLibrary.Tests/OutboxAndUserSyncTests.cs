/*
 * Integration tests for the outbox publisher and user sync, run against the shared module
 * fixture's Redis, services and sync server. The Redis tests check that a published message is
 * pushed onto a list keyed "outbox:customer:" plus the event name, and is also announced on a
 * pub/sub channel with that same name. Another test starts with nothing listening, then launches a
 * local redis-server on that port to show the publisher connects once Redis is up. The in-memory
 * provider is checked through its reader, and user sync through what the sync server recorded.
 */
using System.Net.Http.Json;
using System.Text.Json;
using CustomerLibrary.Common.Helpers;
using CustomerLibrary.Outbox;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using StackExchange.Redis;

namespace CustomerLibrary.Tests;

[Collection("module")]
public class OutboxAndUserSyncTests(ModuleFixture module)
{
    [Fact]
    public async Task PublishAsync_queues_the_message_in_Redis_and_announces_it()
    {
        using var redis = await ConnectionMultiplexer.ConnectAsync(module.Redis);
        // The subscription handler hands the announced message back through this source;
        // TrySetResult ignores any later message instead of throwing.
        var announced = new TaskCompletionSource<string>();
        // The subscription must exist before publishing, because Redis pub/sub delivers only to
        // current subscribers, so a later one would miss the message and the wait would time out.
        await redis.GetSubscriber().SubscribeAsync(RedisChannel.Literal("outbox:customer:save-customer"), (_, m) => announced.TrySetResult(m!));

        await module.Services.GetRequiredService<IOutboxPublisher>().PublishAsync("save-customer", new { acid = "PAHO7", name = "Sita" });

        // Single fails if any other message is left under this key.
        var queued = await redis.GetDatabase().ListRangeAsync("outbox:customer:save-customer");
        Assert.Equal("{\"acid\":\"PAHO7\",\"name\":\"Sita\"}", queued.Single().ToString());
        // WaitAsync caps the wait at five seconds, so a lost announcement fails the test instead
        // of hanging it.
        Assert.Equal("{\"acid\":\"PAHO7\",\"name\":\"Sita\"}", await announced.Task.WaitAsync(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public async Task PublishAsync_connects_again_once_Redis_is_up()
    {
        // A free port has nothing listening, so the first publish must fail; connectTimeout=500
        // keeps that failure to half a second.
        var address = $"127.0.0.1:{ModuleFixture.FreePort()}";
        var settings = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["OutboxSettings:RedisConnectionString"] = address + ",connectTimeout=500" }).Build();
        // A separate provider built only from these settings keeps this publisher away from the
        // fixture's Redis.
        var publisher = new ServiceCollection().AddSingleton<IConfiguration>(settings).AddOutboxPublisher(settings).BuildServiceProvider().GetRequiredService<IOutboxPublisher>();

        await Assert.ThrowsAsync<RedisConnectionException>(() => publisher.PublishAsync("save-customer", new { acid = "PAHO8" }));
        // The empty --save and appendonly no stop the throwaway server from writing persistence
        // files.
        using var server = System.Diagnostics.Process.Start("redis-server", ["--bind", "127.0.0.1", "--port", address.Split(':')[1], "--save", "", "--appendonly", "no"])!;
        try
        {
            // Eventually keeps calling until it gets a non-null result, and a connection exception
            // maps to null, so publishing is retried until the new server accepts it.
            await ModuleFixture.Eventually(async () =>
            {
                try { await publisher.PublishAsync("save-customer", new { acid = "PAHO8" }); return "sent"; }
                catch (RedisConnectionException) { return null; }
            });

            using var redis = await ConnectionMultiplexer.ConnectAsync(address);
            // Exactly one message is expected, because the first publish failed and the retry loop
            // stops after its first success.
            Assert.Equal("{\"acid\":\"PAHO8\"}", (await redis.GetDatabase().ListRangeAsync("outbox:customer:save-customer")).Single().ToString());
        }
        finally
        {
            // Killing the server in finally stops the process even when an assertion fails.
            server.Kill();
        }
    }

    [Fact]
    public async Task PublishAsync_in_memory_queues_the_message_for_the_reader()
    {
        var settings = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["OutboxSettings:Provider"] = "InMemory" }).Build();
        // The cast only works because Provider "InMemory" makes the registration resolve to
        // InMemoryOutboxPublisher.
        var publisher = (InMemoryOutboxPublisher)new ServiceCollection().AddOutboxPublisher(settings).BuildServiceProvider().GetRequiredService<IOutboxPublisher>();

        await publisher.PublishAsync("save-customer", new { acid = "PAHO9" });

        Assert.True(publisher.Reader.TryRead(out var queued));
        // The queued item pairs the event name with the payload already serialized to JSON.
        Assert.Equal(new OutboxEventWrapper("save-customer", "{\"acid\":\"PAHO9\"}"), queued);
    }

    [Fact]
    public async Task UserSync_posts_the_user_to_the_branch_sync_server()
    {
        // The connecting user points at the fixture's company database.
        var conUser = new ConnectingUser { user = "admin", userConnectionString = module.CompanyDb };

        var response = await module.Services.GetRequiredService<IUserSyncService>().UserSync(conUser, new { UNAME = "gita", DIVISION = "HO" });

        Assert.Equal("ok", response.status);
        // The sync server keeps the users it received, so reading them back proves the post
        // arrived.
        var users = await module.Servers.GetFromJsonAsync<JsonElement[]>("api/syncedUsers");
        Assert.Contains(users!, u => u.GetProperty("UNAME").GetString() == "gita");
    }
}
