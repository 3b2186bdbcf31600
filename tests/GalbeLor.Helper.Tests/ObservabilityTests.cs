/*
 * Checks the example app's logging, tracing and service-registration features by pointing each one
 * at a Listener that records what it receives. Each test starts the app inside its own await using
 * block and sends its requests there. It reads from the listener only after the block ends, so
 * anything flushed when the app shuts down is also seen. The Loki test gathers pushed log lines
 * until all three expected lines arrive, the Zipkin test collects two spans, and the Consul test
 * waits for registration while the app runs and for deregistration after it stops.
 */
using System.Buffers.Binary;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using GalbeLor.Helper.DistributedTracing;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GalbeLor.Helper.Tests;

public class ObservabilityTests
{
    [Fact]
    public async Task Failed_request_sends_its_bodies_and_log_line_to_Loki_and_other_replies_pass_whole()
    {
        using var loki = new Listener();
        // Loki logging is switched on with the listener's URL as its target, and
        // AddAuthorizationDetail is set as well.
        await using (var app = Support.Example(("TelvenorLogging:UseGrafanaLoki", "true"), ("TelvenorLogging:LokiUrl", loki.Url), ("TelvenorLogging:AddAuthorizationDetail", "true")))
        {
            // An Authorization header that holds no JWT keeps its 401.
            var basic = app.Client();
            basic.DefaultRequestHeaders.Authorization = new("Basic", "dXNlcjpwYXNz");
            Assert.Equal(System.Net.HttpStatusCode.Unauthorized, (await basic.GetAsync("/api/v1/Urun/GetById/1")).StatusCode);

            // The unknown webhook source fails with 500, so its response body is expected to reach
            // Loki.
            await app.Client().PostAsJsonAsync("/api/v1/Webhook/IslemYap", new { Source = "Kayitsiz" });
            // Updating an id that does not exist fails, so its request body is expected to be
            // logged.
            await app.Client(Support.Token(601)).PutAsJsonAsync("/api/v1/Urun/Update", new { Id = 999999, Adi = "Bulunmayan" });

            var created = await app.Client(Support.Token(601)).PostAsJsonAsync("/api/v1/Urun/Create", new { Adi = "Kayitli", IsletmeId = 601, FirmaId = 1, SubeId = 1 });
            Assert.True((await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("Id").GetInt64() > 0);

            // gRPC-Web: the message frame, then the trailer frame (flag 0x80) carrying the status.
            var hello = new ByteArrayContent(new byte[] { 0, 0, 0, 0, 5, 0x0A, 3, (byte)'A', (byte)'l', (byte)'i' });
            hello.Headers.ContentType = new("application/grpc-web");
            var reply = await app.Client().PostAsync("/greet.Greeter/SayHello", hello);
            var body = await reply.Content.ReadAsByteArrayAsync();
            // The gRPC status travels in the trailer frame inside the body, not as a response
            // header.
            Assert.False(reply.Headers.Contains("grpc-status"));
            // A gRPC-Web frame starts with a 1-byte flag and a 4-byte big-endian length, so the
            // trailer begins 5 + length bytes in; for a 5-byte message that is byte 10.
            var trailerAt = 5 + BinaryPrimitives.ReadInt32BigEndian(body.AsSpan(1));
            Assert.Equal((0, 0x80), (body[0], body[trailerAt]));
            Assert.Contains("Merhaba Ali", Encoding.UTF8.GetString(body[5..trailerAt]));
            Assert.Contains("grpc-status: 0", Encoding.ASCII.GetString(body[(trailerAt + 5)..]));
        }

        var lines = new List<string>();
        // Log lines may be split across several push batches, so each pass takes one more push
        // until all three expected lines are seen; Take throws if no push arrives within 20 s.
        while (!lines.Any(l => l.Contains("Response Body") && l.Contains("Kayitsiz")) || !lines.Any(l => l.Contains("responded 500"))
            || !lines.Any(l => l.Contains("Request Body") && l.Contains("Bulunmayan")))
        {
            var push = JsonDocument.Parse(loki.Take(r => r.Path == "/loki/api/v1/push").Body).RootElement.GetProperty("streams");
            // Every stream must carry the example's name in its Application label.
            Assert.All(push.EnumerateArray(), s => Assert.Equal("GalbeLor.Example", s.GetProperty("stream").GetProperty("Application").GetString()));
            lines.AddRange(push.EnumerateArray().SelectMany(s => s.GetProperty("values").EnumerateArray()).Select(v => v[1].GetString()));
        }
    }

    [Fact]
    public async Task Zipkin_receives_server_and_client_spans_and_the_call_carries_B3_headers()
    {
        using var zipkin = new Listener();
        using var target = new Listener();
        var spans = new List<JsonElement>();
        await using (var app = Support.Example(("Zipkin:Active", "true"), ("Zipkin:Url", zipkin.Url)))
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "/api/v1/consulcheck");
            // The B3 headers on the incoming call are expected to become the server span's traceId
            // and parentId.
            request.Headers.Add("X-B3-TraceId", "00000000000000aa");
            request.Headers.Add("X-B3-SpanId", "00000000000000bb");
            await app.Client().SendAsync(request);
            // An outgoing call through IDistributedTracingService to the second listener should
            // produce a CLIENT span and carry B3 headers.
            await app.Services.GetRequiredService<IDistributedTracingService>().SendAsync(new HttpRequestMessage(HttpMethod.Get, target.Url + "/hedef"));
        }

        var call = target.Take(r => r.Path == "/hedef");
        // Spans may arrive in separate posts, so posts are read until at least two spans are in
        // hand.
        while (spans.Count < 2)
            spans.AddRange(JsonDocument.Parse(zipkin.Take(r => r.Path == "/api/v2/spans").Body).RootElement.EnumerateArray());
        var server = spans.Single(s => s.GetProperty("kind").GetString() == "SERVER");
        Assert.Equal(("00000000000000aa", "00000000000000bb"), (server.GetProperty("traceId").GetString(), server.GetProperty("parentId").GetString()));
        var client = spans.Single(s => s.GetProperty("kind").GetString() == "CLIENT");
        // The B3 headers the target received must match the client span's traceId and id.
        Assert.Equal(call.Headers["X-B3-TraceId"], client.GetProperty("traceId").GetString());
        Assert.Equal(call.Headers["X-B3-SpanId"], client.GetProperty("id").GetString());
    }

    [Fact]
    public async Task Production_service_registers_with_Consul_and_deregisters_when_stopped()
    {
        using var consul = new Listener();
        await using (var app = Support.Example(("environment", "Production"), ("ConsulConfig:Active", "true"), ("ConsulConfig:Address", consul.Url)))
        {
            // Creating a client starts the host, and starting the host sends the registration.
            app.Client();
            var registration = JsonDocument.Parse(consul.Take(r => r.Method == "PUT" && r.Path == "/v1/agent/service/register").Body).RootElement;
            // The ID, port and check URL are all expected to be built from the app name and port
            // 5080.
            Assert.Equal("galbelor-example-5080", registration.GetProperty("ID").GetString());
            Assert.Equal(5080, registration.GetProperty("Port").GetInt32());
            Assert.Equal("http://127.0.0.1:5080/api/v1/consulcheck", registration.GetProperty("Check").GetProperty("HTTP").GetString());
        }

        // Deregistration is expected only after the using block has disposed the app.
        consul.Take(r => r.Method == "PUT" && r.Path == "/v1/agent/service/deregister/galbelor-example-5080");
    }
}
