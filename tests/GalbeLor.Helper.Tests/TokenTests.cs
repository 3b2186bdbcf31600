using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using GalbeLor.Helper.Services.NoSqlService;
using GalbeLor.Model.General.ViewModel;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GalbeLor.Helper.Tests;

public class TokenTests
{
    [Fact]
    public async Task Token_resolves_through_cached_AuthToken_and_tenant_DbInfo()
    {
        await using var app = Support.Example();
        var noSql = app.Services.CreateScope().ServiceProvider.GetRequiredService<INoSqlService>();
        await noSql.Set("AuthToken:201:1:1:oturum", new ParsedTokenDto { UserId = 9, IsletmeId = 202, FirmaId = 1, SubeId = 1 }, null, "authToken");

        var cached = app.Client(Support.Token(201, userId: 1, isAdmin: false, authToken: "oturum"));
        var id = (await (await cached.PostAsJsonAsync("/api/v1/Urun/Create", new { Adi = "Kitap", IsletmeId = 202, FirmaId = 1, SubeId = 1 }))
            .Content.ReadFromJsonAsync<JsonElement>()).GetProperty("Id").GetInt64();
        var row = await cached.GetFromJsonAsync<JsonElement>($"/api/v1/Urun/GetById/{id}");
        Assert.Equal(9, row.GetProperty("OlusturanId").GetInt64());

        var notCached = app.Client(Support.Token(201, isAdmin: false, authToken: "yok"));
        Assert.Equal(HttpStatusCode.Unauthorized, (await notCached.GetAsync($"/api/v1/Urun/GetById/{id}")).StatusCode);

        var newTenant = app.Client(Support.Token(301));
        var first = await newTenant.GetAsync("/api/v1/ExampleOptions/GetModulOptions");
        Assert.Equal(HttpStatusCode.NotAcceptable, first.StatusCode);
        Assert.Equal("NoSqlUzerindeDBInfoBilgisi", (await first.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("Message").GetString());
        Assert.NotNull(await noSql.GetString("DbInfo:301"));
        var second = await newTenant.GetAsync("/api/v1/ExampleOptions/GetModulOptions");
        Assert.Equal(HttpStatusCode.OK, second.StatusCode);
        Assert.Equal("[]", await second.Content.ReadAsStringAsync());
    }
}
