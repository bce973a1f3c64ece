/*
 * Collects the ActivitySource names used for tracing into one list and registers them with an
 * OpenTelemetry tracer provider in a single chained call.
 */
using System.Collections.Generic;

namespace LanriNia.Tracing
{
    public static class LanriNiaActivitySources
    {
        public const string EventConsumer = "LanriNia.Eventing.EventConsumer";
        public const string EventPublisher = "LanriNia.Eventing.EventPublisher";
        public const string HttpRequestWrapper = "LanriNia.Wrappers.HttpRequestWrapper";
        public const string RuleEngine = "LanriNia.RulesEngine";

        public static IReadOnlyList<string> All { get; } =
        [
            EventConsumer, EventPublisher, HttpRequestWrapper, RuleEngine
        ];

        public static OpenTelemetry.Trace.TracerProviderBuilder AddLanriNiaSources(
            this OpenTelemetry.Trace.TracerProviderBuilder builder)
        {
            // Only names listed in All get registered, so a new source constant must also be added
            // to All.
            foreach (var src in All) builder.AddSource(src);
            return builder;
        }
    }
}
