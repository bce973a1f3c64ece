/*
 * Integration tests of EventPublisher and EventConsumer against a local RabbitMQ broker. xUnit
 * makes a new instance per test, and each instance takes a unique name for its exchanges and
 * queues. InitializeAsync declares the topic exchange and a fanout dead-letter exchange with its
 * queue on one shared connection, and DisposeAsync deletes everything the tests may have created.
 * A tracer provider feeds finished spans into an in-memory collector, so trace linking from
 * publisher to consumer can be checked.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using LanriNia.Eventing;
using LanriNia.Models.Eventing;
using LanriNia.Models.Eventing.Apport;
using LanriNia.Tracing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using OpenTelemetry;
using OpenTelemetry.Trace;
using RabbitMQ.Client;

namespace LanriNia.Tests;

/// <summary>Against Debian's RabbitMQ broker that scripts/test.sh starts.</summary>
public class EventingTests : IAsyncLifetime
{
    private sealed class SpanCollector : BaseProcessor<Activity>
    {
        public ConcurrentQueue<Activity> Spans { get; } = new();
        /// <summary>
        /// OnEnd is called as each span finishes, so only completed spans are collected.
        /// </summary>
        public override void OnEnd(Activity data) => Spans.Enqueue(data);
    }

    private readonly SpanCollector _spans = new();
    // Built before any publisher or consumer, so the SDK's propagator is the default they take.
    private readonly TracerProvider _tracing;
    /// <summary>
    /// A unique name keeps concurrent or leftover runs from sharing broker objects.
    /// </summary>
    private readonly string _name = "lanrinia-test-" + Guid.NewGuid().ToString("N");
    private IConnection _connection = null!;

    public EventingTests()
    {
        _tracing = Sdk.CreateTracerProviderBuilder().AddLanriNiaSources().AddProcessor(_spans).Build()!;
    }

    public async Task InitializeAsync()
    {
        // This one connection serves publishers, consumers and the test's own admin channels.
        _connection = await new ConnectionFactory { HostName = "127.0.0.1" }.CreateConnectionAsync();
        await using var channel = await _connection.CreateChannelAsync();
        await channel.ExchangeDeclareAsync(_name, ExchangeType.Topic, durable: true);
        await channel.ExchangeDeclareAsync(_name + ".dead", ExchangeType.Fanout, durable: true);
        await channel.QueueDeclareAsync(_name + ".dead", durable: true, exclusive: false, autoDelete: false);
        // A fanout exchange ignores routing keys, so an empty key binds every dead-lettered
        // message to the queue.
        await channel.QueueBindAsync(_name + ".dead", _name + ".dead", "");
    }

    public async Task DisposeAsync()
    {
        await using (var channel = await _connection.CreateChannelAsync())
        {
            // The .q and .default queues are created by the consumers, so they are deleted here
            // with the dead-letter queue.
            foreach (var queue in new[] { _name + ".q", _name + ".default", _name + ".dead" }) await channel.QueueDeleteAsync(queue);
            // The .other exchange exists only after the publisher declares it in the first test.
            foreach (var exchange in new[] { _name, _name + ".dead", _name + ".other" }) await channel.ExchangeDeleteAsync(exchange);
        }
        await _connection.DisposeAsync();
        _tracing.Dispose();
    }

    /// <summary>
    /// The routing key matches the apport.# binding the consumers use, and the event id lets
    /// messages be told apart.
    /// </summary>
    private TopicTelegramEvent<ApportTelegramEvent> Event(int id, string? exchange = null) => new()
    {
        OutboundRoute = new TopicRoute { Exchange = exchange ?? _name, RoutingKey = "apport.telegram.45", Direction = RouteDirection.Outbound },
        Data = new ApportTelegramEvent(ApportTelegramType.RegistrationOfShipment, id)
    };

    /// <summary>
    /// An empty configuration and development mode, so the consumer works from the arguments given
    /// to StartConsuming.
    /// </summary>
    private EventConsumer Consumer() =>
        new(_connection, NullLogger<EventConsumer>.Instance, new ConfigurationBuilder().Build(), isDevelopment: true);

    private static async Task Until(Func<bool> condition)
    {
        // Delivery is asynchronous, so conditions are polled every 50 ms for up to 20 seconds.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!condition() && DateTime.UtcNow < deadline) await Task.Delay(50);
        // The condition is checked once more so that a timeout fails the test rather than passing
        // silently.
        Assert.True(condition());
    }

    [Fact]
    public async Task PublishedEventReachesTheConsumerWithHeadersAndTrace()
    {
        var received = new ConcurrentQueue<(string body, IDictionary<string, object?>? headers, string key)>();
        await using var consumer = Consumer();
        await consumer.StartConsuming(_name, "apport.#", _name + ".q", (body, headers, key) =>
        {
            received.Enqueue((Encoding.UTF8.GetString(body.Span), headers, key));
            return Task.FromResult(true);
        });

        await using var publisher = new EventPublisher(_connection);
        await publisher.PublishAsync<TopicTelegramEvent<ApportTelegramEvent>, ApportTelegramEvent>(Event(7));
        await Until(() => received.Count == 1);
        // IsRunning is set when the broker's consume-ok is dispatched, which comes before the first delivery.
        await Assert.ThrowsAsync<InvalidOperationException>(() => consumer.StartConsuming(_name, "apport.#", _name + ".q", (_, _, _) => Task.FromResult(true)));

        var (json, headers, routingKey) = received.Single();
        // The body is the JSON of the event data alone, not of the wrapper holding the route.
        Assert.Equal(JsonSerializer.Serialize(new ApportTelegramEvent(ApportTelegramType.RegistrationOfShipment, 7)), json);
        Assert.Equal("apport.telegram.45", routingKey);
        // The RabbitMQ client hands string header values back as byte arrays, so they are decoded
        // before comparing.
        Assert.Equal("Outbound", Encoding.UTF8.GetString((byte[])headers!["ROUTE.DIRECTION"]!));
        Assert.Equal(typeof(TopicTelegramEvent<ApportTelegramEvent>).AssemblyQualifiedName, Encoding.UTF8.GetString((byte[])headers["event.type"]!));

        // The consumer span can end after the handler returns, so the test waits for it before
        // asserting.
        await Until(() => _spans.Spans.Any(s => s.Source.Name == LanriNiaActivitySources.EventConsumer));
        var published = _spans.Spans.Single(s => s.Source.Name == LanriNiaActivitySources.EventPublisher);
        var handled = _spans.Spans.Single(s => s.Source.Name == LanriNiaActivitySources.EventConsumer);
        Assert.Equal((ActivityKind.Producer, ActivityKind.Consumer), (published.Kind, handled.Kind));
        Assert.Equal(published.TraceId, handled.TraceId);
        // The same trace id, with the consumer span's parent being the publisher span, shows the
        // context was carried across the broker.
        Assert.Equal(published.SpanId, handled.ParentSpanId);

        // An event for another exchange gets that exchange declared, and the channel goes on publishing.
        await publisher.PublishAsync<TopicTelegramEvent<ApportTelegramEvent>, ApportTelegramEvent>(Event(11, _name + ".other"));
        // Event 11 goes to an exchange with no queue bound, so reaching a count of 2 depends on
        // event 12 being delivered.
        await publisher.PublishAsync<TopicTelegramEvent<ApportTelegramEvent>, ApportTelegramEvent>(Event(12));
        await Until(() => received.Count == 2);
        await using var channel = await _connection.CreateChannelAsync();
        // A passive declare fails if the exchange is missing, so getting past it shows the
        // publisher declared .other.
        await channel.ExchangeDeclarePassiveAsync(_name + ".other");
    }

    [Fact]
    public async Task FailedMessagesAreRedeliveredUntilTheLimitThenDeadLettered()
    {
        int deliveries = 0;
        await using var consumer = Consumer();
        await consumer.StartConsuming(_name, "apport.#", _name + ".q", (_, _, _) =>
        {
            // The first delivery fails by answer, the next ones by throwing.
            if (Interlocked.Increment(ref deliveries) == 1) return Task.FromResult(false);
            throw new InvalidOperationException("handler failed");
        }, deliveryLimit: 2, deadletterExchange: _name + ".dead");
        // With no delivery limit given, a failed message comes back until it is acknowledged.
        int defaultDeliveries = 0;
        await using var defaultConsumer = Consumer();
        // This queue binds to the same exchange, so it gets its own copy. It fails the first
        // delivery and accepts the second.
        await defaultConsumer.StartConsuming(_name, "apport.#", _name + ".default", (_, _, _) =>
            Task.FromResult(Interlocked.Increment(ref defaultDeliveries) > 1));

        await using var publisher = new EventPublisher(_connection);
        await publisher.PublishAsync<TopicTelegramEvent<ApportTelegramEvent>, ApportTelegramEvent>(Event(8));

        await using var channel = await _connection.CreateChannelAsync();
        BasicGetResult? dead = null;
        // autoAck removes the message when fetched, so ??= keeps the first non-null result instead
        // of fetching again.
        await Until(() => (dead ??= channel.BasicGetAsync(_name + ".dead", autoAck: true).GetAwaiter().GetResult()) != null);
        Assert.Equal(3, deliveries);
        Assert.Contains("\"TelegramID\":8", Encoding.UTF8.GetString(dead!.Body.Span));
        // The count reaching 0 after the second delivery shows the accepted message was
        // acknowledged and left the queue.
        await Until(() => defaultDeliveries == 2 && channel.MessageCountAsync(_name + ".default").GetAwaiter().GetResult() == 0);
    }

    [Fact]
    public async Task StopConsumingEndsDeliveryAndBadEventsAreRefused()
    {
        int deliveries = 0;
        await using var consumer = Consumer();
        await consumer.StartConsuming(_name, "apport.#", _name + ".q", (_, _, _) =>
        {
            Interlocked.Increment(ref deliveries);
            return Task.FromResult(true);
        });
        await using var publisher = new EventPublisher(_connection);
        await publisher.PublishAsync<TopicTelegramEvent<ApportTelegramEvent>, ApportTelegramEvent>(Event(9));
        await Until(() => deliveries == 1);

        // After stopping, event 10 has to stay in the queue rather than reach the handler.
        await consumer.StopConsuming();
        await publisher.PublishAsync<TopicTelegramEvent<ApportTelegramEvent>, ApportTelegramEvent>(Event(10));
        await using var channel = await _connection.CreateChannelAsync();
        await Until(() => channel.MessageCountAsync(_name + ".q").GetAwaiter().GetResult() == 1);
        // The extra wait gives a late delivery time to show up before the count is checked.
        await Task.Delay(200);
        Assert.Equal(1, deliveries);

        // A null event is refused with ArgumentNullException.
        await Assert.ThrowsAsync<ArgumentNullException>(() => publisher.PublishAsync<TopicTelegramEvent<ApportTelegramEvent>, ApportTelegramEvent>(null!));
        var noRoute = new TopicTelegramEvent<ApportTelegramEvent> { OutboundRoute = null! };
        // An event with no outbound route is refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => publisher.PublishAsync<TopicTelegramEvent<ApportTelegramEvent>, ApportTelegramEvent>(noRoute));
    }
}
