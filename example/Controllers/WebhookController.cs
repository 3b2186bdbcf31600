using GalbeLor.Example.Models;
using GalbeLor.Helper.Services.Database;
using GalbeLor.Helper.Services.NoSqlService;
using GalbeLor.Helper.Webhook;
using GalbeLor.Model.General.WebhookRequest;
using Microsoft.AspNetCore.Mvc;

namespace GalbeLor.Example.Controllers;

/// <summary>
/// Source "UrunEkle" queues a new Urun for the background writer; every other Source is left to
/// the base.
/// </summary>
[Route("api/v1/[controller]")]
public class WebhookController : WebhookBaseController
{
    public WebhookController(ExampleDbContext dbContext, INoSqlService noSqlService, IHostEnvironment environment) : base(dbContext, noSqlService, environment)
    {
    }

    public override Task<IActionResult> IslemYap([FromBody] WebhookRequest model)
    {
        if (model.Source != "UrunEkle")
            return base.IslemYap(model);

        DataBaseOperationCache.AddCache(new DatabaseMessage
        {
            Islem = DatabaseMessageType.Insert,
            ObjectEntity = new Urun { Adi = model.Source }
        });
        return Task.FromResult<IActionResult>(Accepted());
    }
}
