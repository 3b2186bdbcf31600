/*
 * Covers two parts of the request pipeline: the permission check, which reads a user's rights from
 * the NoSQL store, and the middleware that turns exceptions into JSON error bodies. Rights are
 * stored under Yetki:{userId} with the "authToken" argument before any request is sent, so the app
 * finds them when the call arrives. The second test builds a bare WebApplication on a test server
 * to show that UseSwaggerUI alone sets up the error mapping.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using GalbeLor.Example.Controllers;
using GalbeLor.Helper.Attribute.Models;
using GalbeLor.Helper.Middleware;
using GalbeLor.Helper.Services.NoSqlService;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Telvenor.Exceptions;
using Xunit;

namespace GalbeLor.Helper.Tests;

public class ErrorAndPermissionTests
{
    [Fact]
    public async Task YetkiKontrol_lets_a_permitted_user_through_and_refuses_others_with_401()
    {
        await using var app = Support.Example();
        INoSqlService noSql = new NoSqlService(Support.Configuration());
        // User 21 is given the Okuma right on the product permission and user 22 only Ekleme, so
        // only user 21 may call Get.
        await noSql.Set("Yetki:21", new List<Yetki> { new(UrunController.UrunYetkiGuid, "Okuma") }, null, "authToken");
        await noSql.Set("Yetki:22", new List<Yetki> { new(UrunController.UrunYetkiGuid, "Ekleme") }, null, "authToken");

        Assert.Equal(HttpStatusCode.OK, (await app.Client(Support.Token(501, userId: 21)).GetAsync("/api/v1/Urun/Get")).StatusCode);

        var refused = await app.Client(Support.Token(501, userId: 22)).GetAsync("/api/v1/Urun/Get");
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        var body = await refused.Content.ReadFromJsonAsync<JsonElement>();
        // The refusal carries the name of the missing right as Message and repeats the status code
        // inside the body.
        Assert.Equal("OkumaYetkinizYok", body.GetProperty("Message").GetString());
        Assert.Equal(401, body.GetProperty("StatusCode").GetInt32());

        // A request with no token at all also ends in 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await app.Client().GetAsync("/api/v1/Urun/Get")).StatusCode);
    }

    [Fact]
    public async Task UseSwaggerUI_with_AlphaBuilderOptions_starts_and_maps_errors_to_JSON()
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        builder.Services.AddOptions();
        await using var app = builder.Build();
        app.UseSwaggerUI(o => o.ConfigObject.OptionUrls = new[] { new UrlDescriptor { Name = "Ayarlar", Url = "v1/Ayarlar" } });
        // The path /kod throws a coded exception and every other path throws a plain one, so both
        // branches of the error mapping are reached.
        app.Run(context => context.Request.Path == "/kod"
            ? throw new TelvenorException<HelperHataKods>(HelperHataKods.ParameterNotFound)
            : throw new InvalidOperationException("beklenmeyen"));
        await app.StartAsync();
        var client = app.GetTestClient();

        var coded = await client.GetAsync("/kod");
        // The ParameterNotFound code maps to 404 with the code's name as the message, while an
        // uncoded exception maps to 500 with its own message.
        Assert.Equal(HttpStatusCode.NotFound, coded.StatusCode);
        Assert.Equal("ParameterNotFound", (await coded.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("Message").GetString());
        var other = await client.GetAsync("/baska");
        Assert.Equal(HttpStatusCode.InternalServerError, other.StatusCode);
        Assert.Equal("beklenmeyen", (await other.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("Message").GetString());
    }
}
