/*
 * Queues each published message, serialized to JSON with System.Text.Json and paired with its
 * topic, in an in-process channel that consumers read through Reader in the order the messages
 * were written.
 */
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CustomerLibrary.Outbox;

/// <summary>
/// In-memory implementation of IOutboxPublisher
/// </summary>
public class InMemoryOutboxPublisher : IOutboxPublisher
{
    private readonly System.Threading.Channels.Channel<OutboxEventWrapper> _channel;

    /// <summary>
    /// Where in-process readers take the queued events, oldest first.
    /// </summary>
    public System.Threading.Channels.ChannelReader<OutboxEventWrapper> Reader => _channel.Reader;

    public InMemoryOutboxPublisher()
    {
        // The channel is unbounded, so WriteAsync never waits for a reader, and unread events stay
        // in memory until something consumes them.
        _channel = System.Threading.Channels.Channel.CreateUnbounded<OutboxEventWrapper>();
    }

    public async Task PublishAsync<T>(string topic, T message, CancellationToken cancellationToken = default)
    {
        var messageJson = JsonSerializer.Serialize(message);
        await _channel.Writer.WriteAsync(new OutboxEventWrapper(topic, messageJson), cancellationToken);
    }
}
