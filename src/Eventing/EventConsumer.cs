/*
 * Consumes RabbitMQ messages from a durable quorum queue bound to an exchange and passes each one
 * to a handler supplied by the caller. StartConsuming first has TryOpenChannel create the channel,
 * declare and bind the queue and set prefetch. It then attaches a consumer whose callback restores
 * the trace context from the message headers, runs the handler inside a consumer activity, and
 * acks on true or nacks with requeue on false or an exception. StopConsuming and DisposeAsync act
 * on the same channel field.
 */
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using System.Text;
using OpenTelemetry;
using OpenTelemetry.Context.Propagation;

namespace LanriNia.Eventing;

public class EventConsumer : IEventConsumer, IAsyncDisposable
{
    private readonly IConnection _connection;
    private readonly ILogger<EventConsumer> _logger;
    private readonly IConfiguration _configuration;
    private IChannel _channel;
    private AsyncEventingBasicConsumer _consumer;
    private bool _disposed;
    private string _exchange;
    private string _queueName;
    private string _deadletterExchange;
    private static readonly ActivitySource ActivitySource = new ActivitySource(typeof(EventConsumer).FullName!);
    private static readonly TextMapPropagator Propagator = Propagators.DefaultTextMapPropagator;

    public EventConsumer(IConnection connection, ILogger<EventConsumer> logger, IConfiguration configuration, bool isDevelopment)
    {
        _connection = connection;
        _logger = logger;
        _configuration = configuration;
        if (isDevelopment)
        {
            _deadletterExchange = "development_deadletters";
        }
        else
        {
            _deadletterExchange = "deadletters";
        }
    }

    /// <summary>
    /// The handler's true or false result decides between ack and requeue. A deliveryLimit of 0 or
    /// less adds no x-delivery-limit argument, and a null deadletterExchange falls back to the
    /// exchange the constructor picked from isDevelopment.
    /// </summary>
    public async Task StartConsuming(
        string exchange,
        string routingKeyPattern,
        string queueName,
        Func<ReadOnlyMemory<byte>, IDictionary<string, object>, string, Task<bool>> handler,
        CancellationToken cancellationToken = default,
        int deliveryLimit = 0,
        string deadletterExchange = null)
    {
        if (_consumer != null && _consumer.IsRunning)
        {
            throw new InvalidOperationException("Consumer is already started.");
        }

        _exchange = exchange;
        _queueName = queueName;

        // If the channel is still open, TryOpenChannel returns at once, so a later start on that
        // channel skips declare, bind and QoS, and new deliveryLimit or dead-letter values have no
        // effect.
        await TryOpenChannel(exchange, routingKeyPattern, queueName, deliveryLimit, deadletterExchange);
        var connectionString = _configuration["APPLICATIONINSIGHTS_CONNECTION_STRING"] != null ? "Set" : "Not set";
        _logger.LogInformation("Starting consumer for exchange '{Exchange}' with routing key pattern '{RoutingKeyPattern}' on queue '{QueueName}'", exchange, routingKeyPattern, queueName);
        _logger.LogInformation("Consumer configuration: {Configuration}", connectionString);

        _consumer = new AsyncEventingBasicConsumer(_channel);
        _consumer.ReceivedAsync += async (sender, ea) =>
        {
            // The propagator reads its trace and baggage keys through
            // ExtractTraceContextFromHeaders; with no headers nothing is found, and the activity
            // below gets no parent from the message.
            var propagationContext = Propagator.Extract(default, ea.BasicProperties?.Headers, ExtractTraceContextFromHeaders);
            
            Baggage.Current = propagationContext.Baggage;

            using var activity = ActivitySource.StartActivity(
                "EventConsumer.HandleMessage",
                ActivityKind.Consumer,
                parentContext: propagationContext.ActivityContext);

            activity?.SetTag("messaging.system", "rabbitmq");
            activity?.SetTag("messaging.destination.name", _exchange);
            activity?.SetTag("messaging.destination.kind", "exchange");
            activity?.SetTag("messaging.rabbitmq.destination.routing_key", ea.RoutingKey);
            activity?.SetTag("messaging.destination.queue", _queueName);
            activity?.SetTag("messaging.message.delivery_tag", ea.DeliveryTag);
            
            try
            {
                var convertedHeaders = ConvertHeaders(ea.BasicProperties?.Headers);
                var success = await handler(ea.Body, convertedHeaders, ea.RoutingKey);
                _logger.LogInformation("Event processed: {EventProcessed}", success);
                activity?.SetTag("messaging.handler.success", success);

                if (success)
                {
                    activity?.SetStatus(ActivityStatusCode.Ok);
                    await _channel.BasicAckAsync(ea.DeliveryTag, false);
                }
                else
                {
                    activity?.SetStatus(ActivityStatusCode.Error, "Handler returned false, message requeued");
                    // Requeue is true; on this quorum queue, when x-delivery-limit was set,
                    // returns beyond that limit send the message to the dead-letter exchange
                    // instead.
                    await _channel.BasicNackAsync(ea.DeliveryTag, false, true);
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and recorded on the activity but not rethrown, so a
                // throwing handler leads to the same requeue as a false result.
                _logger.LogError(ex, "Error processing event");
                activity?.SetStatus(ActivityStatusCode.Error, ex.Message);
                activity?.SetTag("exception.type", ex.GetType().FullName);
                activity?.SetTag("exception.message", ex.Message);
                await _channel.BasicNackAsync(ea.DeliveryTag, false, true);
            }
        };

        // With autoAck false the broker keeps each message until the callback acks or nacks it; a
        // queue named "orders" gets the consumer tag "orders-consumer".
        await _channel.BasicConsumeAsync(
            queue: queueName,
            autoAck: false,
            consumerTag: $"{queueName}-consumer",
            consumer: _consumer);
    }

    public async Task StopConsuming()
    {
        if (_channel != null && _channel.IsOpen)
        {
            await _channel.BasicCancelAsync(_consumer.ConsumerTags.First());
        }
    }

    /// <summary>
    /// The flag makes repeat calls return early; the injected connection is not closed here.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;

        _disposed = true;

        if (_channel != null)
        {
            await _channel.CloseAsync();
            _channel.Dispose();
        }
    }

    /// <summary>
    /// Null or empty headers give a new empty dictionary; otherwise the entries go into a
    /// case-insensitive copy, where keys differing only in case keep the last value seen. Values
    /// pass through unconverted.
    /// </summary>
    private IDictionary<string, object> ConvertHeaders(IDictionary<string, object>? headers)
    {
        if (headers == null || headers.Count == 0)
            return new Dictionary<string, object>();

        var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        foreach (var kvp in headers)
        {
            result[kvp.Key] = kvp.Value;
        }

        return result;
    }

    /// <summary>
    /// Getter for the propagator: returns the values under one header key as strings, and none when
    /// the key is absent or null; byte arrays are decoded as UTF-8, and other non-string types use
    /// ToString.
    /// </summary>
    private static IEnumerable<string> ExtractTraceContextFromHeaders(
        IDictionary<string, object>? headers,
        string key)
    {
        if (headers == null || !headers.TryGetValue(key, out var value) || value == null)
        {
            return Array.Empty<string>();
        }

        if (value is byte[] byteValue)
        {
            return new[] { Encoding.UTF8.GetString(byteValue) };
        }

        if (value is string stringValue)
        {
            return new[] { stringValue };
        }

        // List headers are flattened element by element, and blank results are dropped so no empty
        // value reaches the propagator.
        if (value is IEnumerable<object> enumerableValue)
        {
            return enumerableValue
                .SelectMany(ExtractTraceContextValues)
                .Where(x => !string.IsNullOrWhiteSpace(x));
        }

        return new[] { value.ToString() ?? string.Empty };
    }

    private static IEnumerable<string> ExtractTraceContextValues(object? value)
    {
        if (value == null)
        {
            return Array.Empty<string>();
        }

        if (value is byte[] byteValue)
        {
            return new[] { Encoding.UTF8.GetString(byteValue) };
        }

        if (value is string stringValue)
        {
            return new[] { stringValue };
        }

        return new[] { value.ToString() ?? string.Empty };
    }

    /// <summary>
    /// Reuses an open channel; otherwise creates one, declares the queue, binds it with the routing
    /// key pattern and sets prefetch to 1 with no size limit, so the broker hands this consumer at
    /// most one unacknowledged message at a time.
    /// </summary>
    private async Task TryOpenChannel(string exchange, string routingKeyPattern, string queueName, int deliveryLimit = 0, string deadLetterExchange = null)
    {
        if (_channel != null && _channel.IsOpen)
            return;

        _channel = await _connection.CreateChannelAsync();

        // Declare queue with quorum type, and a delivery limit only when one above 0 is given
        var arguments = new Dictionary<string, object>
        {
            { "x-queue-type", "quorum" },
            { "x-dead-letter-exchange", deadLetterExchange ?? _deadletterExchange }
        };
        if (deliveryLimit > 0)
            arguments.Add("x-delivery-limit", deliveryLimit);

        // The broker rejects a declaration of an existing queue with different arguments, so
        // changing deliveryLimit or the dead-letter exchange for a queue that already exists fails
        // here.
        await _channel.QueueDeclareAsync(
            queue: queueName,
            durable: true,
            exclusive: false,
            autoDelete: false,
            arguments: arguments);

        // Bind queue to exchange
        await _channel.QueueBindAsync(
            queue: queueName,
            exchange: exchange,
            routingKey: routingKeyPattern);

        // Set QoS
        await _channel.BasicQosAsync(0, 1, false);
    }
}
