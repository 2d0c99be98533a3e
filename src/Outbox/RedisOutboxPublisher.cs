using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using StackExchange.Redis;

namespace CustomerLibrary.Outbox;

/// <summary>
/// Redis implementation of the Transactional Outbox Publisher.
/// Writes events to a Redis List (queue) and triggers a Pub/Sub message.
/// </summary>
public class RedisOutboxPublisher : IOutboxPublisher
{
    private readonly Lazy<IConnectionMultiplexer> _redis;
    private readonly OutboxOptions _options;

    public RedisOutboxPublisher(IConfiguration configuration, IOptions<OutboxOptions>? options = null)
    {
        _options = options?.Value ?? new OutboxOptions();
        
        // The bound options win, then the raw configuration keys, then a local default. Bound
        // options already default KeyPrefix to a non-empty value, so the raw prefix key is reached
        // only when that is set blank.
        var connStr = !string.IsNullOrWhiteSpace(_options.RedisConnectionString) 
            ? _options.RedisConnectionString 
            : configuration["OutboxSettings:RedisConnectionString"] ?? configuration["ConnectionStrings:RedisConnections:0"] ?? "127.0.0.1:6379";
            
        var prefix = !string.IsNullOrWhiteSpace(_options.KeyPrefix) 
            ? _options.KeyPrefix 
            : configuration["OutboxSettings:KeyPrefix"] ?? "outbox:customer:";

        // Resolved values are written back so PublishAsync builds keys from the same prefix.
        _options.RedisConnectionString = connStr;
        _options.KeyPrefix = prefix;

        // Lazy defers connecting until the first publish, so constructing the publisher never
        // contacts Redis. A connect failure surfaces from PublishAsync and is not cached, so a
        // later publish connects again.
        _redis = new Lazy<IConnectionMultiplexer>(() => ConnectionMultiplexer.Connect(connStr), LazyThreadSafetyMode.PublicationOnly);
    }

    /// <summary>
    /// The list keeps every message until it is popped. The pub/sub send reaches only subscribers
    /// connected at that moment, so readers that must not miss events should drain the list.
    /// </summary>
    public async Task PublishAsync<T>(string topic, T message, CancellationToken cancellationToken = default)
    {
        var db = _redis.Value.GetDatabase();
        var payloadJson = JsonSerializer.Serialize(message);
        var queueKey = $"{_options.KeyPrefix}{topic}"; // e.g. "outbox:customer:save-customer"

        // 1. Write to queue (List) for background processing/pub-sub
        await db.ListRightPushAsync(queueKey, payloadJson);

        // 2. Publish a Pub/Sub message to the channel name (replicating common Kafka consumer pattern with Redis)
        await db.PublishAsync(RedisChannel.Literal(queueKey), payloadJson);
    }
}
