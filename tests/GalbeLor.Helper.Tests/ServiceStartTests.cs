/*
 * Checks that the example app starts with its standard pieces: the consulcheck health endpoint,
 * the swagger document and UI, JWT refusal, CORS headers even on refused calls, console logging
 * and gRPC-Web. It also checks the service-collection helpers directly, for a single-origin CORS
 * policy and for JSON property naming.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using GalbeLor.Example;
using GalbeLor.Helper.Configurations;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Console;
using Microsoft.Extensions.Options;
using Xunit;

namespace GalbeLor.Helper.Tests;

public class ServiceStartTests
{
    [Fact]
    public async Task Example_starts_with_health_check_swagger_cors_jwt_and_console_logging()
    {
        await using var app = Support.Example();
        var client = app.Client();

        Assert.Equal("Healthy", await client.GetStringAsync("/api/v1/consulcheck"));
        var paths = JsonDocument.Parse(await client.GetStringAsync("/swagger/v1/swagger.json")).RootElement.GetProperty("paths");
        // Every product action must appear among the swagger paths, and the action name serves as
        // the failure message.
        foreach (var action in new[] { "Create", "Update", "Delete/{id}", "Get", "GetWithFilter", "GetById/{Id}" })
            Assert.True(paths.TryGetProperty($"/api/v1/Urun/{action}", out _), action);
        Assert.True(paths.TryGetProperty("/api/v1/ExampleOptions/GetOption", out _));
        Assert.True(paths.TryGetProperty("/api/v1/Webhook/IslemYap", out _));
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/swagger/index.html")).StatusCode);

        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/v1/Urun/GetById/1")).StatusCode);
        var cors = new HttpRequestMessage(HttpMethod.Get, "/api/v1/Urun/GetById/1");
        cors.Headers.Add("Origin", "http://other.example");
        cors.Headers.Add("Authorization", "Bearer " + Support.Token(1));
        // For a valid token sent from another origin, the reply allows any origin.
        Assert.Equal("*", (await client.SendAsync(cors)).Headers.GetValues("Access-Control-Allow-Origin").Single());
        // A refused cross-origin call carries its CORS header, so the browser can read the 401.
        var refused = new HttpRequestMessage(HttpMethod.Get, "/api/v1/Urun/GetById/1");
        refused.Headers.Add("Origin", "http://other.example");
        var refusedResponse = await client.SendAsync(refused);
        Assert.Equal(HttpStatusCode.Unauthorized, refusedResponse.StatusCode);
        Assert.Equal("*", refusedResponse.Headers.GetValues("Access-Control-Allow-Origin").Single());

        // UseGrafanaLoki false keeps the default logging providers.
        Assert.Contains(app.Services.GetServices<ILoggerProvider>(), p => p is ConsoleLoggerProvider);
    }

    [Fact]
    public async Task GrpcWeb_call_reaches_the_callers_service()
    {
        await using var app = Support.Example();
        var name = Encoding.UTF8.GetBytes("Ali");
        // The frame is a zero flag byte, a 4-byte big-endian length and the message; the length
        // counts the two bytes before the name plus the name, so "Ali" gives 5.
        var frame = new byte[] { 0, 0, 0, 0, (byte)(name.Length + 2), 0x0A, (byte)name.Length }.Concat(name).ToArray();
        var content = new ByteArrayContent(frame);
        content.Headers.ContentType = new("application/grpc-web");

        var response = await app.Client().PostAsync("/greet.Greeter/SayHello", content);

        Assert.Contains("Merhaba Ali", Encoding.UTF8.GetString(await response.Content.ReadAsByteArrayAsync()));
    }

    [Fact]
    public async Task AddCORS_with_an_origin_allows_only_that_origin()
    {
        // When an origin is given, the policy lists only that origin instead of allowing any
        // origin.
        var services = new ServiceCollection().AddCORS(Enums.ECorsPolicy.MaxyGlobalCorsPolicy, "http://izinli.example");

        var policy = await services.BuildServiceProvider().GetRequiredService<Microsoft.AspNetCore.Cors.Infrastructure.ICorsPolicyProvider>()
            .GetPolicyAsync(new Microsoft.AspNetCore.Http.DefaultHttpContext(), "MaxyGlobalCorsPolicy");

        Assert.Equal(new[] { "http://izinli.example" }, policy.Origins);
        Assert.False(policy.AllowAnyOrigin);
    }

    [Theory]
    [InlineData(true, null)]
    [InlineData(false, "camel")]
    public void Json_names_follow_setPropertyNamingPolicy(bool setPropertyNamingPolicy, string policy)
    {
        var services = new ServiceCollection().AddTelvenorBase<ExampleDbContext>(Support.Configuration(), "api", "model", "Test", setPropertyNamingPolicy);

        var options = services.BuildServiceProvider().GetRequiredService<IOptions<Microsoft.AspNetCore.Mvc.JsonOptions>>().Value;

        Assert.Equal(policy == null ? null : JsonNamingPolicy.CamelCase, options.JsonSerializerOptions.PropertyNamingPolicy);
    }
}
