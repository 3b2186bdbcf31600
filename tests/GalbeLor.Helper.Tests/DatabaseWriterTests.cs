/*
 * Exercises the queued database writer and the webhook path that feeds it. The first test puts
 * Insert, Update, TSql and Delete messages into the static DataBaseOperationCache one at a time.
 * It drains each with DatabaseIslemiYap and then reads the row back through a separate TSqlContext
 * on the same catalog. The second test reaches the same kind of write through the running example
 * app's webhook endpoint and polls the database for the result.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using GalbeLor.Data;
using GalbeLor.Example.Models;
using GalbeLor.Helper.Services.Database;
using Xunit;

namespace GalbeLor.Helper.Tests;

public class DatabaseWriterTests
{
    [Fact]
    public async Task DatabaseIslemiYap_writes_queued_insert_update_tsql_and_delete()
    {
        var writer = new DatabaseOperationServices(Support.Catalog);
        var context = new TSqlContext(Support.Catalog);
        var urun = new Urun { Adi = "Kuyruk", IsletmeId = 401 };

        // The Insert must run first because it fills urun.Id, and the Update, TSql and Delete
        // steps all find the row by that Id.
        DataBaseOperationCache.AddCache(new DatabaseMessage { Islem = DatabaseMessageType.Insert, ObjectEntity = urun });
        await writer.DatabaseIslemiYap(CancellationToken.None);
        Assert.NotEqual(0, urun.Id);
        Assert.Equal("Kuyruk", (await context.FirstAsync<Urun>(new { urun.Id })).Adi);

        urun.Adi = "Degisti";
        DataBaseOperationCache.AddCache(new DatabaseMessage { Islem = DatabaseMessageType.Update, ObjectEntity = urun });
        await writer.DatabaseIslemiYap(CancellationToken.None);
        Assert.Equal("Degisti", (await context.FirstAsync<Urun>(new { urun.Id })).Adi);

        // The command binds @Id from the entity passed as ObjectEntity, so the statement only
        // changes this test's row.
        DataBaseOperationCache.AddCache(new DatabaseMessage { Islem = DatabaseMessageType.TSql, TSqlCommand = "UPDATE TblUrun SET Adi = 'Komut' WHERE Id = @Id", ObjectEntity = urun });
        await writer.DatabaseIslemiYap(CancellationToken.None);
        Assert.Equal("Komut", (await context.FirstAsync<Urun>(new { urun.Id })).Adi);

        DataBaseOperationCache.AddCache(new DatabaseMessage { Islem = DatabaseMessageType.Delete, ObjectEntity = urun });
        await writer.DatabaseIslemiYap(CancellationToken.None);
        Assert.Null(await context.FirstAsync<Urun>(new { urun.Id }));
    }

    [Fact]
    public async Task Webhook_source_is_stored_by_the_background_writer_and_others_give_the_JSON_error()
    {
        await using var app = Support.Example();
        var client = app.Client();

        // The endpoint answers 202 as soon as the request is accepted, before the row is written.
        Assert.Equal(HttpStatusCode.Accepted, (await client.PostAsJsonAsync("/api/v1/Webhook/IslemYap", new { Source = "UrunEkle" })).StatusCode);
        var context = new TSqlContext(Support.Catalog);
        // The write happens in the background, so the test polls up to 50 times at 100 ms, about
        // five seconds, before making the final assertion.
        for (var i = 0; i < 50 && !(await context.Listele<Urun>(new { Adi = "UrunEkle" })).Any(); i++) await Task.Delay(100);
        Assert.NotEmpty(await context.Listele<Urun>(new { Adi = "UrunEkle" }));

        var other = await client.PostAsJsonAsync("/api/v1/Webhook/IslemYap", new { Source = "Bilinmeyen" });
        // An unknown Source comes back as 500 with a JSON body whose Message starts with the
        // source name.
        Assert.Equal(HttpStatusCode.InternalServerError, other.StatusCode);
        Assert.StartsWith("Bilinmeyen", (await other.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("Message").GetString());
    }
}
