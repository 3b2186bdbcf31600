/*
 * Checks NoSqlService against the Mongo server that Support starts. A second Set under the same
 * key replaces the first value, and a read with a different second argument finds nothing.
 * KeyDelete removes an entry, and an expiry given in seconds makes an entry disappear.
 */
using GalbeLor.Example.Models;
using GalbeLor.Helper.Services.NoSqlService;
using Xunit;

namespace GalbeLor.Helper.Tests;

public class NoSqlServiceTests
{
    private readonly INoSqlService noSql = new NoSqlService(Support.Configuration());

    [Fact]
    public async Task Set_replaces_the_entry_and_KeyDelete_removes_it()
    {
        await noSql.Set("urun", new Urun { Adi = "Kalem" }, null);
        await noSql.Set("urun", new Urun { Adi = "Silgi" }, null);
        Assert.Equal("Silgi", (await noSql.Get<Urun>("urun")).Adi);

        await noSql.SetString("metin", "deger");
        Assert.Equal("deger", await noSql.GetString("metin"));
        // A read that passes "baska" as the second argument returns null for a key that was
        // written without one.
        Assert.Null(await noSql.GetString("metin", "baska"));

        await noSql.KeyDelete("urun");
        Assert.Null(await noSql.Get<Urun>("urun"));
    }

    [Fact]
    public async Task Entry_with_exseconds_expires()
    {
        await noSql.SetString("gecici", "deger", 1);
        Assert.Equal("deger", await noSql.GetString("gecici"));

        // Waiting 1.5 s goes past the one-second expiry passed as the third argument.
        await Task.Delay(1500);

        Assert.Null(await noSql.GetString("gecici"));
    }
}
