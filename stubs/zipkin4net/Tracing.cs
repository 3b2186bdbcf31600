// Stand-in for the zipkin4net package (not served by any registry): B3 trace propagation, server
// and client spans, and their delivery to Zipkin's v2 JSON API.
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using zipkin4net.Tracers.Zipkin;

namespace zipkin4net
{
    /// <summary>
    /// A finished span, in the shape of Zipkin's v2 model.
    /// </summary>
    public class Span
    {
        public string TraceId { get; set; }
        public string Id { get; set; }
        public string ParentId { get; set; }
        public string Kind { get; set; }
        public string Name { get; set; }
        public long Timestamp { get; set; }
        public long Duration { get; set; }
        public Endpoint LocalEndpoint { get; set; }
        public Dictionary<string, string> Tags { get; set; }
    }

    public class Endpoint
    {
        public string ServiceName { get; set; }
    }

    public interface ITracer
    {
        void Record(Span span);
        void Flush();
    }

    public class TracingLogger
    {
        public TracingLogger(ILoggerFactory loggerFactory, string loggerName)
        {
            Logger = loggerFactory?.CreateLogger(loggerName) ?? NullLogger.Instance;
        }

        public ILogger Logger { get; }
    }

    public static class TraceManager
    {
        private static readonly List<ITracer> Tracers = new();

        public static float SamplingRate { get; set; }

        public static bool Started { get; private set; }

        public static TracingLogger Logger { get; private set; } = new(null, "zipkin4net");

        public static void RegisterTracer(ITracer tracer)
        {
            lock (Tracers) Tracers.Add(tracer);
        }

        public static bool Start(TracingLogger logger)
        {
            Logger = logger;
            Started = true;
            return true;
        }

        /// <summary>
        /// Sends what the tracers still hold and lets them go.
        /// </summary>
        public static void Stop()
        {
            Started = false;
            lock (Tracers)
            {
                Tracers.ForEach(t => t.Flush());
                Tracers.Clear();
            }
        }

        internal static void Report(Span span)
        {
            if (!Started) return;
            lock (Tracers) Tracers.ForEach(t => t.Record(span));
        }
    }

    /// <summary>
    /// The trace context of the current call, carried in B3 headers between services.
    /// </summary>
    public class Trace
    {
        private static readonly AsyncLocal<Trace> CurrentTrace = new();

        public static Trace Current
        {
            get => CurrentTrace.Value;
            set => CurrentTrace.Value = value;
        }

        public string TraceId { get; private init; }
        public string SpanId { get; private init; }
        public string ParentSpanId { get; private init; }
        public bool Sampled { get; private init; }

        public static Trace Create() => new() { TraceId = NewId(), SpanId = NewId(), Sampled = Random.Shared.NextDouble() < TraceManager.SamplingRate };

        public Trace Child() => new() { TraceId = TraceId, SpanId = NewId(), ParentSpanId = SpanId, Sampled = Sampled };

        /// <summary>
        /// The child of the span that incoming B3 headers name; a new trace where there are none.
        /// </summary>
        public static Trace FromHeaders(Func<string, string> header)
        {
            // Only the multi-header B3 form is read; a single b3 header, which B3 also defines, is
            // ignored and starts a new trace.
            if (header("X-B3-TraceId") is not { Length: > 0 } traceId || header("X-B3-SpanId") is not { Length: > 0 } spanId)
                return Create();
            var sampled = header("X-B3-Sampled");
            // Only 1 counts as sampled here. B3 readers also accept true, and X-B3-Flags set to 1
            // (debug) forces sampling, but this stub never reads that header.
            return new Trace { TraceId = traceId, SpanId = spanId, Sampled = sampled is null ? Random.Shared.NextDouble() < TraceManager.SamplingRate : sampled == "1" }.Child();
        }

        public void WriteHeaders(Action<string, string> header)
        {
            header("X-B3-TraceId", TraceId);
            header("X-B3-SpanId", SpanId);
            if (ParentSpanId != null) header("X-B3-ParentSpanId", ParentSpanId);
            header("X-B3-Sampled", Sampled ? "1" : "0");
        }

        /// <summary>
        /// Runs the action as this trace's span and reports the span when it is sampled.
        /// </summary>
        public async Task<T> Record<T>(string kind, string serviceName, string name, string path, Func<Task<T>> action)
        {
            var start = DateTimeOffset.UtcNow;
            try
            {
                return await action();
            }
            finally
            {
                if (Sampled)
                    TraceManager.Report(new Span
                    {
                        TraceId = TraceId,
                        Id = SpanId,
                        ParentId = ParentSpanId,
                        Kind = kind,
                        Name = name.ToLowerInvariant(),
                        Timestamp = start.ToUnixTimeMilliseconds() * 1000,
                        Duration = Math.Max(1, (long)(DateTimeOffset.UtcNow - start).TotalMicroseconds),
                        LocalEndpoint = new Endpoint { ServiceName = serviceName },
                        Tags = new Dictionary<string, string> { ["http.path"] = path }
                    });
            }
        }

        private static string NewId() => Random.Shared.NextInt64().ToString("x16");
    }
}

namespace zipkin4net.Middleware
{
    public static class TracingMiddleware
    {
        /// <summary>
        /// Records a server span for each request, continuing the trace of incoming B3 headers.
        /// </summary>
        public static IApplicationBuilder UseTracing(this IApplicationBuilder app, string serviceName) =>
            app.Use(async (context, next) =>
            {
                var trace = Trace.FromHeaders(name => context.Request.Headers[name].FirstOrDefault());
                Trace.Current = trace;
                await trace.Record("SERVER", serviceName, context.Request.Method, context.Request.Path, async () =>
                {
                    await next(context);
                    return true;
                });
            });
    }
}

namespace zipkin4net.Tracers.Zipkin
{
    public class JSONSpanSerializer
    {
        private static readonly JsonSerializerOptions Options = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        public byte[] Serialize(IEnumerable<Span> spans) => JsonSerializer.SerializeToUtf8Bytes(spans, Options);
    }

    /// <summary>
    /// Keeps the recorded spans and sends them each second, and on Flush.
    /// </summary>
    public class ZipkinTracer : ITracer
    {
        private readonly List<Span> spans = new();
        private readonly zipkin4net.Transport.Http.HttpZipkinSender sender;
        private readonly JSONSpanSerializer serializer;
        private readonly Timer timer;

        public ZipkinTracer(zipkin4net.Transport.Http.HttpZipkinSender sender, JSONSpanSerializer serializer)
        {
            this.sender = sender;
            this.serializer = serializer;
            timer = new Timer(_ => Flush(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        }

        public void Record(Span span)
        {
            lock (spans) spans.Add(span);
        }

        public void Flush()
        {
            Span[] batch;
            lock (spans)
            {
                batch = spans.ToArray();
                spans.Clear();
            }
            if (batch.Length == 0) return;
            try
            {
                sender.Send(serializer.Serialize(batch));
            }
            catch (Exception ex)
            {
                TraceManager.Logger.Logger.LogWarning(ex, "Zipkin could not be reached; {Count} spans dropped", batch.Length);
            }
        }
    }
}

namespace zipkin4net.Transport.Http
{
    /// <summary>
    /// Posts serialised spans to {zipkinUrl}/api/v2/spans.
    /// </summary>
    public class HttpZipkinSender
    {
        private static readonly HttpClient Client = new();
        private readonly Uri spansUri;
        private readonly string contentType;

        public HttpZipkinSender(string zipkinUrl, string contentType)
        {
            spansUri = new Uri(zipkinUrl.TrimEnd('/') + "/api/v2/spans");
            this.contentType = contentType;
        }

        public void Send(byte[] data)
        {
            var content = new ByteArrayContent(data);
            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(contentType);
            using var response = Client.Send(new HttpRequestMessage(HttpMethod.Post, spansUri) { Content = content });
            response.EnsureSuccessStatusCode();
        }
    }

    /// <summary>
    /// Records a client span for each call and sends the B3 headers with it.
    /// </summary>
    public class TracingHandler : DelegatingHandler
    {
        private readonly string serviceName;

        private TracingHandler(string serviceName)
        {
            this.serviceName = serviceName;
        }

        public static TracingHandler WithoutInnerHandler(string serviceName) => new(serviceName);

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var trace = Trace.Current?.Child() ?? Trace.Create();
            trace.WriteHeaders((name, value) => request.Headers.TryAddWithoutValidation(name, value));
            return trace.Record("CLIENT", serviceName, request.Method.Method, request.RequestUri?.AbsolutePath, () => base.SendAsync(request, cancellationToken));
        }
    }
}
