// Stand-in for the Serilog.Sinks.Grafana.Loki package (not served by any registry): a batched sink
// that pushes log events to Grafana Loki's push API.
using System.Net.Http.Json;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Compact;

namespace Serilog.Sinks.Grafana.Loki
{
    public static class LoggerConfigurationGrafanaLokiExtensions
    {
        /// <summary>
        /// Sends the log events in batches to {uri}/loki/api/v1/push.
        /// </summary>
        public static LoggerConfiguration GrafanaLoki(this LoggerSinkConfiguration sinkConfiguration, string uri) =>
            sinkConfiguration.Sink(new LokiSink(uri), new BatchingOptions { BufferingTimeLimit = TimeSpan.FromSeconds(1) });
    }

    /// <summary>
    /// One stream per Application and Environment; each value is the event's time in nanoseconds
    /// and its rendered message with its properties as compact JSON.
    /// </summary>
    internal class LokiSink : IBatchedLogEventSink
    {
        private static readonly string[] Labels = { "Application", "Environment" };
        private static readonly HttpClient Client = new();
        private readonly RenderedCompactJsonFormatter formatter = new();
        private readonly Uri pushUri;

        public LokiSink(string uri)
        {
            pushUri = new Uri(uri.TrimEnd('/') + "/loki/api/v1/push");
        }

        public async Task EmitBatchAsync(IReadOnlyCollection<LogEvent> batch)
        {
            var streams = batch.GroupBy(e => string.Join("\n", Labels.Select(l => Label(e, l))))
                .Select(g => new
                {
                    stream = Labels.Where(l => Label(g.First(), l) != null).ToDictionary(l => l, l => Label(g.First(), l)),
                    values = g.Select(e => new[] { ((e.Timestamp.UtcTicks - DateTime.UnixEpoch.Ticks) * 100).ToString(), Line(e) })
                });
            using var response = await Client.PostAsJsonAsync(pushUri, new { streams });
            response.EnsureSuccessStatusCode();
        }

        public Task OnEmptyBatchAsync() => Task.CompletedTask;

        private static string Label(LogEvent logEvent, string name) =>
            logEvent.Properties.TryGetValue(name, out var value) && value is ScalarValue scalar ? scalar.Value?.ToString() : null;

        private string Line(LogEvent logEvent)
        {
            var writer = new StringWriter();
            formatter.Format(logEvent, writer);
            return writer.ToString().TrimEnd();
        }
    }
}
