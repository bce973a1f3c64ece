namespace LanriNia.Eventing;

using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Minimal abstraction for subscribing to broker messages with long polling.
/// Implementations should handle connection & reconnect strategy.
/// The consumer handler signature now also receives the inbound message headers
/// so callers can inspect canonical publisher-injected headers (event.type, route.direction, etc.).
/// </summary>
public interface IEventConsumer
{
    /// <summary>
    /// Start subscribing to a specific exchange & routing key pattern.
    /// <c>handler</c> receives (body, headers, routingKey) and should return Task of true when the message was processed successfully so it can acknowledge.
    /// </summary>
    /// <param name="exchange">Name of the exchange</param>
    /// <param name="routingKeyPattern">Routing Key Pattern what will be verified against</param>
    /// <param name="queueName">Name of the Queue</param>
    /// <param name="handler">Delegate for message processing</param>
    /// <param name="cancellationToken">Token for cancellation</param>
    /// <param name="deliveryLimit">
    /// The total allowed delivery times. Set "x-delivery-limit" in queue arguments.
    /// After reaching the limit the message will be automatically dead-lettered if dead-lettering is configured on the queue, otherwise dropped.
    /// Recommended value is: <c>3</c>.
    /// Set to <c>0</c> to disable this feature entirely, which is default.
    /// </param>
    /// <param name="deadletterExchange">Sets the "x-dead-letter-exchange" value on queue initialization to activate dead-lettering for this queue.</param>
    Task StartConsuming(string exchange, string routingKeyPattern, string queueName, Func<ReadOnlyMemory<byte>, IDictionary<string, object?>?, string, Task<bool>> handler, CancellationToken cancellationToken = default, int deliveryLimit = 0, string? deadletterExchange = null);
    /// <summary>
    /// Ends the subscriptions started by StartConsuming.
    /// </summary>
    Task StopConsuming();
}
