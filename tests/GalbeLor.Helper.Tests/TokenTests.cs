/*
 * Checks how the caller is resolved from the JWT. An AuthToken claim is looked up in the NoSQL
 * store, and the cached ParsedTokenDto takes the place of the token's own claims. A tenant without
 * DbInfo is refused once while its DbInfo is written, and is served on the next call. An expired
 * token is refused even where no [Authorize] guards the action. YalinWebhookController shows that
 * a controller built through the parameterless constructor still gets tokenInfo from the request.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using GalbeLor.Helper.Services.NoSqlService;
using GalbeLor.Helper.Webhook;
using GalbeLor.Model.General.WebhookRequest;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using GalbeLor.Model.General.ViewModel;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GalbeLor.Helper.Tests;

/// <summary>
/// A webhook controller made through ApiController's parameterless constructor; it answers the
/// token's business.
/// </summary>
[Route("api/v1/[controller]")]
public class YalinWebhookController : WebhookBaseController
{
    /// <summary>
    /// Answers with the tenant code taken from the caller's token.
    /// </summary>
    public override Task<IActionResult> IslemYap([FromBody] WebhookRequest model) => Task.FromResult<IActionResult>(Ok(tokenInfo.IsletmeKodu));
}

public class TokenTests
{
    [Fact]
    public async Task Token_resolves_through_cached_AuthToken_and_tenant_DbInfo()
    {
        await using var app = Support.Example();
        var noSql = app.Services.CreateScope().ServiceProvider.GetRequiredService<INoSqlService>();
        // The cache entry for tenant 201, company 1, branch 1 and session "oturum" maps the caller
        // to user 9 in tenant 202.
        await noSql.Set("AuthToken:201:1:1:oturum", new ParsedTokenDto { UserId = 9, IsletmeId = 202, FirmaId = 1, SubeId = 1 }, null, "authToken");

        var cached = app.Client(Support.Token(201, userId: 1, isAdmin: false, authToken: "oturum"));
        var id = (await (await cached.PostAsJsonAsync("/api/v1/Urun/Create", new { Adi = "Kitap", IsletmeId = 202, FirmaId = 1, SubeId = 1 }))
            .Content.ReadFromJsonAsync<JsonElement>()).GetProperty("Id").GetInt64();
        var row = await cached.GetFromJsonAsync<JsonElement>($"/api/v1/Urun/GetById/{id}");
        // The row's creator is user 9 from the cache, not user 1 from the token.
        Assert.Equal(9, row.GetProperty("OlusturanId").GetInt64());

        var notCached = app.Client(Support.Token(201, isAdmin: false, authToken: "yok"));
        // An AuthToken with no cache entry gets a 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await notCached.GetAsync($"/api/v1/Urun/GetById/{id}")).StatusCode);

        var newTenant = app.Client(Support.Token(301));
        var first = await newTenant.GetAsync("/api/v1/ExampleOptions/GetModulOptions");
        // The first call for tenant 301 fails with 406, but it leaves DbInfo:301 in the store, so
        // the second call succeeds and returns an empty list.
        Assert.Equal(HttpStatusCode.NotAcceptable, first.StatusCode);
        Assert.Equal("NoSqlUzerindeDBInfoBilgisi", (await first.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("Message").GetString());
        Assert.NotNull(await noSql.GetString("DbInfo:301"));
        var second = await newTenant.GetAsync("/api/v1/ExampleOptions/GetModulOptions");
        Assert.Equal(HttpStatusCode.OK, second.StatusCode);
        Assert.Equal("[]", await second.Content.ReadAsStringAsync());

        // An expired token is refused where no [Authorize] guards the action.
        var expired = await app.Client(Support.Token(201, hours: -1)).PostAsJsonAsync("/api/v1/Webhook/IslemYap", new { Source = "UrunEkle" });
        Assert.Equal(HttpStatusCode.Unauthorized, expired.StatusCode);
    }

    [Fact]
    public async Task Controller_made_without_services_takes_them_from_the_request()
    {
        // Adding this assembly as an application part makes YalinWebhookController routable.
        await using var app = Support.Example().WithWebHostBuilder(builder =>
            builder.ConfigureServices(services => services.AddControllers().AddApplicationPart(typeof(YalinWebhookController).Assembly)));
        var client = app.Client(Support.Token(401));

        // As with tenant 301, the first call for tenant 401 is refused with 406, and the repeated
        // call then reaches the action, which echoes "401".
        Assert.Equal(HttpStatusCode.NotAcceptable, (await client.PostAsJsonAsync("/api/v1/YalinWebhook/IslemYap", new { Source = "Yalin" })).StatusCode);
        Assert.Equal("401", await (await client.PostAsJsonAsync("/api/v1/YalinWebhook/IslemYap", new { Source = "Yalin" })).Content.ReadAsStringAsync());
    }
}
