/*
 * Base API controller for webhook calls. Its constructors only pass their dependencies on to
 * ApiController, and its one POST action, IslemYap, chooses what to do from the request's Source.
 */
using System.Threading.Tasks;

using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.EntityFrameworkCore;
using GalbeLor.Helper.Services.NoSqlService;
using GalbeLor.Model.General.WebhookRequest;

namespace GalbeLor.Helper.Webhook
{
    public class WebhookBaseController : GalbeLor.Helper.GenericController.ApiController
    {
        public WebhookBaseController()
        {
        }
        public WebhookBaseController(IConfiguration configuration, IWebHostEnvironment environment) : base(configuration, environment)
        {
        }
        public WebhookBaseController(DbContext dbcontext, INoSqlService noSqlService, IHostEnvironment environment = null) : base(dbcontext, noSqlService, environment)
        {
        }
        public WebhookBaseController(IConfiguration configuration, INoSqlService noSqlService, IHostEnvironment environment = null) : base(configuration, noSqlService, environment)
        {
        }

        [HttpPost("IslemYap")]
        public virtual Task<IActionResult> IslemYap(WebhookRequest model)
        {
            // The action is virtual so that a derived controller can override it. As written,
            // every request reaches the default branch and throws an exception whose message
            // begins with the Source value.
            switch (model.Source)
            {
                default:
                    throw new System.Exception(model.Source + " tanımalmasına uygun işlem yok");
            }
        }
    }
}
