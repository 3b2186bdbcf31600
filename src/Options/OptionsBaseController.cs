/*
 * Generic controller for one module's options type, scoped to IsletmeKodu, FirmaKodu and SubeKodu
 * from tokenInfo. GetModulOptions lists the parameters through OptionsOperationCache. GetOption
 * reads the options object from the NoSQL store under a module-and-tenant key; on a miss it loads
 * the object and stores it. SetOptionAll writes each name and value, then refreshes the store from
 * the database. All of these depend on ApiController having set tokenInfo and dbcontext for the
 * request.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using GalbeLor.Helper.GenericController;
using GalbeLor.Helper.Services.NoSqlService;
using GalbeLor.Helper.Services.Options;
using GalbeLor.Model.General.Entities;
using GalbeLor.Model.General.ViewModel;
using System.Text.Json;

namespace GalbeLor.Helper.Options
{
    public class OptionsBaseController<TOptionCoreBase> : ApiController
        where TOptionCoreBase : OptionCoreBase, new()
    {
        // ApiController holds the service, also for a controller made without it.
        private INoSqlService _noSqlService => NoSqlService;

        public OptionsBaseController() : base()
        {
        }

        /// <summary>
        /// The given token serves as tokenInfo until OnActionExecutionAsync replaces it. That
        /// happens only for a request with an Authorization header outside the Testing environment.
        /// </summary>
        public OptionsBaseController(IConfiguration configuration, TokenInfo token, INoSqlService noSqlService) :
            base(configuration, noSqlService)
        {
            tokenInfo = token;
        }

        [HttpGet("GetModulOptions")]
        public virtual async Task<IActionResult> GetModulOptions()
        {
            var list = await OptionsOperationCache<TOptionCoreBase>.GetParamList(new()
            {
                IsletmeId = tokenInfo.IsletmeKodu,
                FirmaId = tokenInfo.FirmaKodu,
                SubeId = tokenInfo.SubeKodu
            }, dbcontext);
            return Ok(list);
        }

        [HttpGet("GetOption")]
        public virtual async Task<IActionResult> GetOption()
        {
            var modul = await OptionHelpers.ModulName<TOptionCoreBase>();
            // For example, module M with tenant 1, 2, 3 gives the key M:1:2:3.
            var key = $"{modul}:{tokenInfo.IsletmeKodu}:{tokenInfo.FirmaKodu}:{tokenInfo.SubeKodu}";
            var valstr = await _noSqlService.GetString(key, "main");
            TOptionCoreBase val = null;
            // A missing entry, one stored as the text null, and one that deserializes to null all
            // count as a miss.
            if (valstr is not null and not "null")
                val = JsonSerializer.Deserialize<TOptionCoreBase>(valstr);
            if (val is null)
            {
                val = await OptionsOperationCache<TOptionCoreBase>.GetParams(new FilterOption()
                {
                    IsletmeId = tokenInfo.IsletmeKodu,
                    FirmaId = tokenInfo.FirmaKodu,
                    SubeId = tokenInfo.SubeKodu
                }, dbcontext);

                // The loaded object is written back under the same key, so the next call is served
                // from the store.
                await _noSqlService.Set(key, val, null, "main");
            }
            return Ok(val);
        }

        [HttpPost("SetOptionAll")]
        public virtual async Task<IActionResult> SetOptionAll(
            [FromBody] List<SetOption> setOption)
        {
            // An empty list writes nothing but still runs the refresh. A null list makes the loop
            // throw.
            foreach (var item in setOption)
            {
                await OptionsOperationCache<TOptionCoreBase>.SetParam(new()
                {
                    IsletmeId = tokenInfo.IsletmeKodu,
                    FirmaId = tokenInfo.FirmaKodu,
                    SubeId = tokenInfo.SubeKodu
                }, item.paramname, item.paramvalue, dbcontext);
            }
            // The refresh runs once, after all parameters have been set, not once per item.
            await OptionsOperationCache<TOptionCoreBase>.SetParamsFromDatabase(dbcontext, _noSqlService);
            return Ok();
        }
    }
}
