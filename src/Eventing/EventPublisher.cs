/*
 * Publishes a typed event to a RabbitMQ topic exchange. The body is the event's data as JSON, and
 * headers name the event type and route direction and carry W3C trace context. One channel is
 * created on the first publish and reused after that. A set of exchange names makes sure each
 * exchange is declared only once per instance. Each publish starts a producer activity tagged with
 * messaging attributes, injects that activity's context into the headers, and sends with mandatory
 * set. DisposeAsync closes and disposes the channel but does not close the connection passed to
 * the constructor.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using LanriNia.Models.Eventing;
using OpenTelemetry;
using OpenTelemetry.Context.Propagation;
using RabbitMQ.Client;

namespace LanriNia.Eventing;

public class EventPublisher : IEventPublisher, IAsyncDisposable
{
    private readonly IConnection _connection;
    private IChannel? _channel;
    private readonly HashSet<string> _declaredExchanges = new();
    private bool _disposed;

    private static readonly ActivitySource ActivitySource = new("LanriNia.Eventing.EventPublisher");
    private static readonly TextMapPropagator Propagator = Propagators.DefaultTextMapPropagator;

    public EventPublisher(IConnection rmqConn)
    {
        _connection = rmqConn;
    }
    
    public async Task PublishAsync<EventType, InputType> (EventType eventParam)
        where EventType : TelegramEvent<InputType>
    {
        if (eventParam == null) throw new ArgumentNullException(nameof(eventParam));
        if (eventParam.OutboundRoute == null) throw new ArgumentException("OutboundRoute must be provided", nameof(eventParam));

        var exchange = eventParam.OutboundRoute.Exchange;
        var routingKey = eventParam.OutboundRoute.RoutingKey;

        using var activity = ActivitySource.StartActivity("EventPublisher.Publish", ActivityKind.Producer);
        activity?.SetTag("messaging.system", "rabbitmq");
        activity?.SetTag("messaging.destination.name", exchange);
        activity?.SetTag("messaging.destination.kind", "exchange");
        activity?.SetTag("messaging.rabbitmq.destination.routing_key", routingKey);
        activity?.SetTag("messaging.route.direction", eventParam.OutboundRoute.Direction.ToString());
        activity?.SetTag("messaging.event.type", typeof(EventType).FullName ?? typeof(EventType).Name);

        // The channel is opened once; each exchange is declared the first time an event names it.
        if (_channel == null)
        {
            _channel = await _connection.CreateChannelAsync();
        }
        if (!_declaredExchanges.Contains(exchange))
        {
            // Ensure exchange exists and is declared (idempotent)
            await _channel.ExchangeDeclareAsync(exchange: exchange, type: ExchangeType.Topic, durable: eventParam.OutboundRoute.Durable);
            _declaredExchanges.Add(exchange);
        }

        // Only Data becomes the body; the route and event type travel as exchange, routing key and
        // headers instead.
        string payload = JsonSerializer.Serialize(eventParam.Data);
        byte[] body = Encoding.UTF8.GetBytes(payload);

        var props = new BasicProperties
        {
            ContentType = eventParam.ContentType ?? "application/json",
            DeliveryMode = DeliveryModes.Persistent
        };
        props.Headers = props.Headers ?? new Dictionary<string, object?>();

        // Canonical Headers
        props.Headers["route.direction"] = eventParam.OutboundRoute.Direction.ToString();
        // The header carries the assembly-qualified name, while the span tag above uses FullName,
        // so only the header includes assembly identity.
        props.Headers["event.type"] = typeof(EventType).AssemblyQualifiedName ?? typeof(EventType).Name;
        // AMQP timestamps hold whole Unix seconds, so fractions are dropped; a publish at 12.9
        // seconds past the minute is stamped 12.
        props.Timestamp = new AmqpTimestamp(DateTimeOffset.UtcNow.ToUnixTimeSeconds());

        // Add size tag
        activity?.SetTag("messaging.message.body.size", body.LongLength);

        // Inject W3C trace context using the declared propagator (falls back to the current activity if none was started)
        var propagationContext = activity != null ? new PropagationContext(activity.Context, Baggage.Current) : new PropagationContext(Activity.Current?.Context ?? default, Baggage.Current);
        // The setter writes each field the propagator produces, such as traceparent, into the
        // headers as a string entry.
        Propagator.Inject(propagationContext, props.Headers, (headers, key, value) => InjectTraceContextIntoHeaders(headers!, key, value));

        // With mandatory set, the broker returns a message that matches no bound queue instead of
        // dropping it silently.
        await _channel.BasicPublishAsync(exchange: exchange, routingKey: routingKey, mandatory: true, basicProperties: props, body: new ReadOnlyMemory<byte>(body));

        activity?.SetStatus(ActivityStatusCode.Ok);
    }

    private static void InjectTraceContextIntoHeaders(IDictionary<string, object?> headers, string key, string value)
    {
        headers[key] = value;
    }

    public async ValueTask DisposeAsync()
    {
        // A second call returns here at once, so the channel is closed only once.
        if (_disposed) return;
        _disposed = true;
        if (_channel != null)
        {
            await _channel.CloseAsync();
            _channel.Dispose();
        }
    }
}
