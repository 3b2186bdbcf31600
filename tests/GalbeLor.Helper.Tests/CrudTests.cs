/*
 * Drives the example Urun controller over HTTP through create, read, list, filtered list, update
 * and delete. It uses two clients built from tokens 101 and 102, and checks that each client sees
 * and changes only the rows of its own tenant.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using GalbeLor.Example.Controllers;
using GalbeLor.Helper.Attribute.Models;
using GalbeLor.Helper.Services.NoSqlService;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GalbeLor.Helper.Tests;

public class CrudTests
{
    [Fact]
    public async Task Crud_actions_work_on_the_tokens_tenant()
    {
        await using var app = Support.Example();
        using (var scope = app.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<INoSqlService>().Set("Yetki:7", new List<Yetki> { new(UrunController.UrunYetkiGuid, "Okuma") }, null, "authToken");
        var client = app.Client(Support.Token(101));
        var other = app.Client(Support.Token(102));

        // Posts a product with its tenant ids in the body and reads the new Id from the JSON
        // reply. Defter goes to tenant 102 through the second client, so the listing below can
        // show that it is left out.
        async Task<long> Create(HttpClient c, string adi, long isletmeId) =>
            (await (await c.PostAsJsonAsync("/api/v1/Urun/Create", new { Adi = adi, IsletmeId = isletmeId, FirmaId = 1, SubeId = 1 })).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("Id").GetInt64();
        var kalem = await Create(client, "Kalem", 101);
        await Create(client, "Silgi", 101);
        await Create(other, "Defter", 102);

        var row = await client.GetFromJsonAsync<JsonElement>($"/api/v1/Urun/GetById/{kalem}");
        Assert.Equal("Kalem", row.GetProperty("Adi").GetString());
        Assert.Equal(7, row.GetProperty("OlusturanId").GetInt64());
        // The second client gets 404 for the first tenant's row, not the row.
        Assert.Equal(HttpStatusCode.NotFound, (await other.GetAsync($"/api/v1/Urun/GetById/{kalem}")).StatusCode);

        var rows = await client.GetFromJsonAsync<JsonElement[]>("/api/v1/Urun/Get");
        // Order() sorts the names, so the check does not depend on the order of the reply.
        Assert.Equal(new[] { "Kalem", "Silgi" }, rows.Select(r => r.GetProperty("Adi").GetString()).Order());

        // Uses the GeneralFilter shape: per column, a list of conditions with MatchMode, Operator
        // and Value. Equal on Adi keeps only Silgi, so TotalRecords is 1.
        var filter = new { Filters = new Dictionary<string, object[]> { ["Adi"] = new object[] { new { MatchMode = "equal", Operator = "and", Value = "Silgi" } } } };
        var filtered = await (await client.PostAsJsonAsync("/api/v1/Urun/GetWithFilter", filter)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(1, filtered.GetProperty("TotalRecords").GetInt32());
        Assert.Equal("Silgi", filtered.GetProperty("Data")[0].GetProperty("Adi").GetString());

        var update = await client.PutAsJsonAsync("/api/v1/Urun/Update", new { Id = kalem, Adi = "Cetvel", IsletmeId = 101, FirmaId = 1, SubeId = 1 });
        Assert.Equal(HttpStatusCode.OK, update.StatusCode);
        Assert.Equal("Cetvel", (await client.GetFromJsonAsync<JsonElement>($"/api/v1/Urun/GetById/{kalem}")).GetProperty("Adi").GetString());
        // An Id that was never created gives 404 on update.
        Assert.Equal(HttpStatusCode.NotFound, (await client.PutAsJsonAsync("/api/v1/Urun/Update", new { Id = 999999, Adi = "Yok" })).StatusCode);

        // Another tenant's token neither overwrites nor deletes the row.
        Assert.Equal(HttpStatusCode.NotFound, (await other.PutAsJsonAsync("/api/v1/Urun/Update", new { Id = kalem, Adi = "Baskasi", IsletmeId = 101, FirmaId = 1, SubeId = 1 })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await other.DeleteAsync($"/api/v1/Urun/Delete/{kalem}")).StatusCode);
        Assert.Equal("Cetvel", (await client.GetFromJsonAsync<JsonElement>($"/api/v1/Urun/GetById/{kalem}")).GetProperty("Adi").GetString());

        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync($"/api/v1/Urun/Delete/{kalem}")).StatusCode);
        // A second delete of the same Id gives 404, as the row is gone.
        Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync($"/api/v1/Urun/Delete/{kalem}")).StatusCode);
    }
}
