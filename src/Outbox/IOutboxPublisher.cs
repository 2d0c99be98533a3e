namespace CustomerLibrary.Outbox;

/// <summary>
/// Publishes a message on a topic for the module's outside readers.
/// </summary>
public interface IOutboxPublisher
{
    Task PublishAsync<T>(string topic, T message, CancellationToken cancellationToken = default);
}
