/*
 * Shared setup for all the test classes. The first use of any Support member recreates the SQLite
 * catalog from schema.sql and starts one MongoStandInServer. Configuration and Example both point
 * at that server's port, Example builds the app with extra settings, Client attaches a bearer
 * token, and Token signs the tenant claims. Listener is a small HTTP server that the observability
 * tests point features at. Test parallelism is switched off for the whole assembly because the
 * tests share the one catalog file, the Mongo server and the static write cache.
 */
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using GalbeLor.Data;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using MongoStandIn;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace GalbeLor.Helper.Tests;

/// <summary>
/// One MongoDB stand-in for the run, the example app over it, signed tokens, and the example's
/// SQLite catalog (GalbeLor.db in the working folder) made anew for the run.
/// </summary>
public static class Support
{
    public static readonly string Catalog = "Initial Catalog=GalbeLor";
    /// <summary>
    /// Static initialization runs StartMongo once per run, which deletes and recreates GalbeLor.db
    /// before the server starts.
    /// </summary>
    public static readonly MongoStandInServer Mongo = StartMongo();

    private static MongoStandInServer StartMongo()
    {
        File.Delete("GalbeLor.db");
        // The call blocks on the result because it runs inside a static initializer, which cannot
        // await.
        new TSqlContext(Catalog).ExecuteAsync(File.ReadAllText("schema.sql")).GetAwaiter().GetResult();
        var server = new MongoStandInServer();
        server.Start();
        return server;
    }

    public static IConfiguration Configuration() => new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
    {
        ["Alpata.Data:MongoUrl"] = "127.0.0.1",
        ["Alpata.Data:MongoPort"] = Mongo.Port.ToString(),
        ["ConnectionStrings:MSSQLConnection"] = Catalog
    }).Build();

    public static WebApplicationFactory<Program> Example(params (string Key, string Value)[] settings) =>
        new WebApplicationFactory<Program>().WithWebHostBuilder(builder =>
        {
            // The settings pairs are applied after the port, so a pair can override any key,
            // including this one.
            builder.UseSetting("Alpata.Data:MongoPort", Mongo.Port.ToString());
            foreach (var (key, value) in settings) builder.UseSetting(key, value);
        });

    public static HttpClient Client(this WebApplicationFactory<Program> app, string token = null)
    {
        var client = app.CreateClient();
        // When the token is null, no Authorization header is added.
        if (token != null) client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    /// <summary>
    /// A token signed with the example's TokensJwt:Key, carrying the tenant claims ApiController reads.
    /// </summary>
    public static string Token(long isletmeId, long userId = 7, bool isAdmin = true, string authToken = null, int hours = 1)
    {
        // Every claim is a string except exp, which is in Unix seconds, so a negative hours value
        // produces an already-expired token.
        var payload = new JwtPayload
        {
            { "UserId", userId.ToString() }, { "IsletmeId", isletmeId.ToString() }, { "FirmaId", "1" }, { "SubeId", "1" },
            { "IsAdmin", isAdmin.ToString() }, { "exp", DateTimeOffset.UtcNow.AddHours(hours).ToUnixTimeSeconds() }
        };
        if (authToken != null) payload.Add("AuthToken", authToken);
        // The key must match the one the example app validates with, or every token is refused.
        var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes("example-signing-key-of-at-least-32-bytes"));
        return new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(new JwtHeader(new SigningCredentials(key, SecurityAlgorithms.HmacSha256)), payload));
    }
}

/// <summary>
/// An HTTP listener on 127.0.0.1 that records each request and answers 200.
/// </summary>
public sealed class Listener : IDisposable
{
    public record Request(string Method, string Path, string Body, NameValueCollection Headers);

    private readonly HttpListener listener = new();
    private readonly BlockingCollection<Request> received = new();

    public Listener()
    {
        // Binding a TcpListener to port 0 lets the operating system pick a free port; that port is
        // then released and reused for the HttpListener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        listener.Prefixes.Add(Url + "/");
        listener.Start();
        // A background loop records each request with its body and then closes the response, which
        // answers 200 with an empty body.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                received.Add(new Request(context.Request.HttpMethod, context.Request.Url!.AbsolutePath,
                    await new StreamReader(context.Request.InputStream).ReadToEndAsync(), context.Request.Headers));
                context.Response.Close();
            }
        });
    }

    public string Url { get; }

    /// <summary>
    /// Take consumes and drops requests that do not match, waiting up to 20 s for each next one,
    /// and throws TimeoutException once nothing more arrives.
    /// </summary>
    public Request Take(Func<Request, bool> match)
    {
        while (received.TryTake(out var request, TimeSpan.FromSeconds(20)))
            if (match(request)) return request;
        throw new TimeoutException("No matching request reached the listener.");
    }

    public void Dispose() => listener.Close();
}
