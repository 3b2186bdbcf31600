/*
 * Each action passes its argument unchanged to the AlphaApiController action of the same name, and
 * the constructor hands the EF context, document store and host environment to that base.
 */
using GalbeLor.Example.Models;
using GalbeLor.Helper.Attribute;
using GalbeLor.Helper.GenericController;
using GalbeLor.Helper.Services.NoSqlService;
using GalbeLor.Model.General.ViewModel;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace GalbeLor.Example.Controllers;

/// <summary>
/// The generic CRUD actions of Urun, bound to HTTP methods.
/// </summary>
[Authorize]
[Route("api/v1/[controller]")]
public class UrunController : AlphaApiController<Urun>
{
    /// <summary>
    /// Guid of the guarded item, given to YetkiKontrol on Get together with the access kind Okuma.
    /// </summary>
    public const string UrunYetkiGuid = "6f1c2a9e-3b7d-4e0a-9c51-2d8f4b6a7e10";

    public UrunController(ExampleDbContext dbContext, INoSqlService noSqlService, IHostEnvironment environment) : base(dbContext, noSqlService, environment)
    {
    }

    [HttpPost("Create")]
    public override Task<IActionResult> Create([FromBody] Urun item) => base.Create(item);

    [HttpPut("Update")]
    public override Task<IActionResult> Update([FromBody] Urun item) => base.Update(item);

    /// <summary>
    /// The id route segment binds to the parameter by name, so renaming either one breaks the
    /// binding.
    /// </summary>
    [HttpDelete("Delete/{id}")]
    public override Task<IActionResult> Delete(long id) => base.Delete(id);

    /// <summary>
    /// Get is the only action here with a permission check; the other actions rely only on the
    /// class-level Authorize.
    /// </summary>
    [HttpGet("Get")]
    [YetkiKontrol(UrunYetkiGuid, "Okuma")]
    public override Task<IActionResult> Get() => base.Get();

    [HttpPost("GetWithFilter")]
    public override Task<IActionResult> GetWithFilter([FromBody] GeneralFilter generalFilter) => base.GetWithFilter(generalFilter);

    /// <summary>
    /// The route segment {Id} matches the parameter Id by name.
    /// </summary>
    [HttpGet("GetById/{Id}")]
    public override Task<IActionResult> GetById(long Id) => base.GetById(Id);
}
