/*
 * Message envelope types. TopicRoute names an exchange, routing key, durability (true by default)
 * and direction. TelegramEvent<T> pairs a required outbound route and an optional inbound route
 * with a typed payload and content type.
 */
using System.Text.Json.Serialization;

namespace LanriNia.Models.Eventing
{
    public sealed class TopicRoute
    {
        public required string Exchange { get; init; }
        public required string RoutingKey { get; init; }
        public bool Durable { get; init; } = true;
        public RouteDirection Direction { get; init; }
    }

    public abstract class TelegramEvent<T>
    {
        public TopicRoute? InboundRoute { get; init; }
        public required TopicRoute OutboundRoute { get; init; }
        public T? Data { get; init; }
        public string? ContentType { get; init; }
    }

    public class TopicTelegramEvent<T> : TelegramEvent<T> { }
}
