/*
 * Tests the tenant settings layer. A settings class such as ExampleOptions is stored as one row
 * per property in the tenant's database. It is cached in the NoSQL store under a key made of the
 * module name and the tenant's IsletmeId, FirmaId and SubeId. The tests read those rows through
 * the API and through OptionsOperationCache, turn settings objects into rows and back, change one
 * value by name, and convert option text to property types.
 */
using System.Collections.ObjectModel;
using System.Net.Http.Json;
using System.Text.Json;
using Alpata.Exceptions;
using GalbeLor.Data;
using GalbeLor.Example.Models;
using GalbeLor.Helper.Options;
using GalbeLor.Helper.Services.NoSqlService;
using GalbeLor.Helper.Services.Options;
using GalbeLor.Model.General.Entities;
using Xunit;

namespace GalbeLor.Helper.Tests;

public class OptionsTests
{
    [Fact]
    public async Task Settings_of_the_tenant_are_read_from_its_database_and_cached()
    {
        await using var app = Support.Example();
        INoSqlService noSql = new NoSqlService(Support.Configuration());
        // DbInfo:1 points tenant 1 at the test catalog, and deleting the cache key makes the next
        // read go to the database.
        await noSql.SetString("DbInfo:1", Support.Catalog);
        await noSql.KeyDelete("GalbeLor.Example:1:1:1");
        var client = app.Client(Support.Token(1));

        var option = await client.GetFromJsonAsync<JsonElement>("/api/v1/ExampleOptions/GetOption");
        Assert.Equal(20, option.GetProperty("SayfaBoyutu").GetInt32());
        // After the request, the settings are cached under the key GalbeLor.Example:1:1:1.
        Assert.Equal("TRY", (await noSql.Get<ExampleOptions>("GalbeLor.Example:1:1:1")).ParaBirimi);

        var rows = await client.GetFromJsonAsync<OptionsModel[]>("/api/v1/ExampleOptions/GetModulOptions");
        // Rows come back in the order of the settings class's properties.
        Assert.Equal(new[] { "SayfaBoyutu", "StokTakibi", "ParaBirimi" }, rows.Select(r => r.Name));
    }

    [Fact]
    public async Task OptionsOperationCache_reads_the_tenants_rows()
    {
        var context = new TSqlContext(Support.Catalog);

        var options = await OptionsOperationCache<ExampleOptions>.GetParams(new FilterOption { IsletmeId = 1, FirmaId = 1, SubeId = 1 }, context);
        var rows = await OptionsOperationCache<ExampleOptions>.GetParamList(new FilterOption { IsletmeId = 1, FirmaId = 1, SubeId = 1 }, context);
        // Tenant 2 has no rows, so the result is an empty list rather than an error.
        var none = await OptionsOperationCache<ExampleOptions>.GetParamList(new FilterOption { IsletmeId = 2, FirmaId = 1, SubeId = 1 }, context);

        Assert.True(options.StokTakibi);
        Assert.Equal(new[] { "20", "True", "TRY" }, rows.Select(r => r.ParamValue));
        Assert.Empty(none);

        INoSqlService noSql = new NoSqlService(Support.Configuration());
        await noSql.KeyDelete("GalbeLor.Example:1:1:1");
        // SetParamsFromDatabase refills the cache key that was just deleted.
        await OptionsOperationCache<ExampleOptions>.SetParamsFromDatabase(context, noSql);
        Assert.Equal(20, (await noSql.Get<ExampleOptions>("GalbeLor.Example:1:1:1")).SayfaBoyutu);
    }

    [Fact]
    public async Task OptionHelpers_turn_settings_into_rows_and_back()
    {
        var rows = await new ExampleOptions { IsletmeId = 5, FirmaId = 6, SubeId = 7, SayfaBoyutu = 50, StokTakibi = true }.ToOptionModel();

        Assert.Equal(new[] { "Int32", "Boolean", "String" }, rows.Select(r => r.ParamType));
        // ParaBirimi was never set, so its row holds an empty string.
        Assert.Equal(new[] { "50", "True", "" }, rows.Select(r => r.ParamValue));
        Assert.All(rows, r => Assert.Equal("GalbeLor.Example", r.Modul));
        Assert.Equal("Rows on one page of the product list.", rows[0].Summary);

        var back = Assert.Single(await rows.ToOptionCoreBase<ExampleOptions>());
        Assert.Equal((5, 50, true), (back.IsletmeId, back.SayfaBoyutu, back.StokTakibi));

        // Giving one row a different Modul makes the rows disagree, so turning them back into a
        // settings object throws.
        rows[1].Modul = "GalbeLor.Other";
        var refused = await Assert.ThrowsAsync<AlpataException<HelperHataKods>>(() => rows.ToOptionCoreBase<ExampleOptions>());
        Assert.Equal(GalbeLor.OPExceptions.HelperHataKods.db_sabit_conf_tanimi_optionsModellerinModulLeriFarkli, refused.Code);
    }

    [Fact]
    public async Task SetOptionValue_changes_only_an_option_property()
    {
        var options = new ExampleOptions { IsletmeId = 5 };

        var row = await options.SetOptionValue("SayfaBoyutu", "30");

        Assert.Equal((30, "30", 1), (options.SayfaBoyutu, row.ParamValue, row.ParamId));
        // IsletmeId is not an option property, so SetOptionValue returns null and leaves the value
        // at 5.
        Assert.Null(await options.SetOptionValue("IsletmeId", "9"));
        Assert.Equal(5, options.IsletmeId);
    }

    [Fact]
    public void Option_text_converts_to_the_property_type_or_is_refused()
    {
        // "1.5" converts to a nullable double and "null" becomes an empty string; "1.5" as int and
        // "1" as bool are refused with the coded exception.
        Assert.Equal(1.5, "1.5".ValueToObject(typeof(double?)));
        Assert.Equal("", "null".ValueToObject(typeof(string)));
        Assert.Throws<AlpataException<GalbeLor.OPExceptions.HelperHataKods>>(() => "1.5".ValueToObject(typeof(int)));
        Assert.Throws<AlpataException<GalbeLor.OPExceptions.HelperHataKods>>(() => "1".ValueToObject(typeof(bool)));
    }
}
