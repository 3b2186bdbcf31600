using GalbeLor.Example.Models;
using GalbeLor.Helper.Options;
using GalbeLor.Helper.Services.NoSqlService;
using GalbeLor.Model.General.ViewModel;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace GalbeLor.Example.Controllers;

/// <summary>
/// The example module's settings of the token's tenant, read from the tenant's database.
/// </summary>
[Authorize]
[Route("api/v1/[controller]")]
public class ExampleOptionsController : OptionsBaseController<ExampleOptions>
{
    public ExampleOptionsController(IConfiguration configuration, INoSqlService noSqlService) : base(configuration, new TokenInfo(), noSqlService)
    {
    }
}
