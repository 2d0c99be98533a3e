using System.Net.Http.Json;
using System.Text.Json;
using CustomerLibrary.Common.Helpers;
using CustomerLibrary.Outbox;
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
        var announced = new TaskCompletionSource<string>();
        await redis.GetSubscriber().SubscribeAsync(RedisChannel.Literal("outbox:customer:save-customer"), (_, m) => announced.TrySetResult(m!));

        await module.Services.GetRequiredService<IOutboxPublisher>().PublishAsync("save-customer", new { acid = "PAHO7", name = "Sita" });

        var queued = await redis.GetDatabase().ListRangeAsync("outbox:customer:save-customer");
        Assert.Equal("{\"acid\":\"PAHO7\",\"name\":\"Sita\"}", queued.Single().ToString());
        Assert.Equal("{\"acid\":\"PAHO7\",\"name\":\"Sita\"}", await announced.Task.WaitAsync(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public async Task UserSync_posts_the_user_to_the_branch_sync_server()
    {
        var conUser = new ConnectingUser { user = "admin", userConnectionString = module.CompanyDb };

        var response = await module.Services.GetRequiredService<IUserSyncService>().UserSync(conUser, new { UNAME = "gita", DIVISION = "HO" });

        Assert.Equal("ok", response.status);
        var users = await module.Servers.GetFromJsonAsync<JsonElement[]>("api/syncedUsers");
        Assert.Contains(users!, u => u.GetProperty("UNAME").GetString() == "gita");
    }
}
