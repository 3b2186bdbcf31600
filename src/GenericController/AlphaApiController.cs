/*
 * Generic CRUD endpoints for one model type T, built on ApiController: create, update, delete,
 * list, filtered list with a total count, and fetch by id. Each action goes through the
 * TSqlContext that the base class prepares before the action runs. Two protected flags choose the
 * scoping: UseTokenSecurity passes tokenInfo to the data layer, and UseLangFilter stamps or
 * matches the LangId read from the request header. When both flags are on, the read actions take
 * the token branch and ignore the language. Every action is virtual, so a derived controller can
 * change the flags or replace any single action.
 */
using Telvenor.Exceptions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using GalbeLor.Helper.Services.NoSqlService;
using GalbeLor.Model.General.Interface;
using GalbeLor.Model.General.ViewModel;
using System.Reflection;

namespace GalbeLor.Helper.GenericController
{
    ///<Summary>
    /// Base Controoler magic class
    /// <param name="T">Main Model</param>
    /// </summary>
    public class AlphaApiController<T> : ApiController, IAlphaApiController<T>
            where T : IModelCoreBase
    {
        /// <summary>
        /// On by default. When true, Update and Delete first look the record up with tokenInfo,
        /// every read passes tokenInfo, and the language branches of the reads are skipped.
        /// </summary>
        protected bool UseTokenSecurity = true;
        /// <summary>
        /// Off by default. When on, Create and Update write the request's LangId into the model,
        /// and reads without token security match on LangId.
        /// </summary>
        protected bool UseLangFilter = false;

        /// <summary>
        /// Keeps the supplied DbContext for every request, because the base marks it as constructed
        /// and skips the per-tenant connection switch.
        /// </summary>
        public AlphaApiController(DbContext dbcontext, INoSqlService noSqlService, IHostEnvironment environment = null) :
            base(dbcontext, noSqlService, environment)
        {
        }

        /// <summary>
        /// The TSqlContext built from configuration is replaced per request by the tenant
        /// connection, except in the Testing environment.
        /// </summary>
        public AlphaApiController(IConfiguration configuration, INoSqlService noSqlService, IHostEnvironment environment = null) :
            base(configuration, noSqlService, environment)
        {
        }

        /// <summary>
        /// Looks up a property named LangId on the runtime type, so a model without one passes
        /// through unchanged. LangId is a boxed long, and it is -1 when the request had no numeric
        /// LangId header.
        /// </summary>
        private T ControlHasLangId(T item)
        {
            var type = item.GetType();
            PropertyInfo prop = type.GetProperty("LangId");
            if (prop != null)
            {
                prop.SetValue(item, LangId, null);
            }
            return item;
        }

        [ProducesResponseType(typeof(ReturnVal), 200)]
        [ProducesResponseType(typeof(ValidationErrorVal), 400)]
        [ProducesResponseType(typeof(HttpTelvenorHata), 409)]
        [ProducesResponseType(typeof(HttpTelvenorHata), 500)]
        [ProducesResponseType(401)]
        public virtual async Task<IActionResult> Create(
            [FromBody] T item)
        {
            if (UseLangFilter)
            {
                item = ControlHasLangId(item);
            }
            // AddAsync returns the new id, which is copied into the model so that the response, an
            // object holding only Id, carries it.
            var id = await dbcontext.AddAsync(item);
            item.Id = id;
            return Ok(new { item.Id });
        }

        [ProducesResponseType(typeof(ReturnVal), 200)]
        [ProducesResponseType(typeof(ValidationErrorVal), 400)]
        [ProducesResponseType(typeof(HttpTelvenorHata), 409)]
        [ProducesResponseType(typeof(HttpTelvenorHata), 500)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        public virtual async Task<IActionResult> Update([FromBody] T item)
        {
            if (UseLangFilter)
            {
                item = ControlHasLangId(item);
            }
            // With token security only a record of the token's tenant is overwritten.
            if (UseTokenSecurity && await dbcontext.FirstAsync<T>(new { item.Id }, tokenInfo) is null)
                return NotFound();
            // UpdateAsync returns the id it updated. A 0 is answered with 404, just like a failed
            // token lookup.
            var id = await dbcontext.UpdateAsync<T>(item);
            item.Id = id;

            if (item.Id == 0)
                return NotFound();

            return Ok(new { item.Id });
        }

        [ProducesResponseType(typeof(ReturnVal), 200)]
        [ProducesResponseType(typeof(ValidationErrorVal), 400)]
        [ProducesResponseType(typeof(HttpTelvenorHata), 409)]
        [ProducesResponseType(typeof(HttpTelvenorHata), 500)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        public virtual async Task<IActionResult> Delete(long id)
        {
            // With token security only a record of the token's tenant is deleted.
            if (UseTokenSecurity && await dbcontext.FirstAsync<T>(new { Id = id }, tokenInfo) is null)
                return NotFound();
            // Delete needs only the key: a blank T made with its public parameterless constructor
            // carries the id to RemoveAsync. If T has no such constructor, CreateInstance throws
            // at run time. A returned 0 again means 404.
            var item = Activator.CreateInstance<T>();
            item.Id = id;
            var itemId = await dbcontext.RemoveAsync<T>(item);
            item.Id = itemId;

            if (item.Id == 0)
                return NotFound();

            return Ok(new { item.Id });
        }

        [ProducesResponseType(typeof(HttpTelvenorHata), 409)]
        [ProducesResponseType(typeof(HttpTelvenorHata), 500)]
        [ProducesResponseType(401)]
        public virtual async Task<IActionResult> Get()
        {
            // The first matching branch wins: token scope, then the language filter, then an
            // unfiltered list. A null result gives 200 with no body, not 404.
            IEnumerable<T> q;
            if(UseTokenSecurity)
                q = await dbcontext.Listele<T>(tokenInfo);
            else if (UseLangFilter)
                q = await dbcontext.Listele<T>(new { LangId = LangId });
            else
                q = await dbcontext.Listele<T>();
            if (q is not null)
            {
                return Ok(q);
            }
            return Ok();
        }

        [ProducesResponseType(typeof(HttpTelvenorHata), 409)]
        [ProducesResponseType(typeof(HttpTelvenorHata), 500)]
        [ProducesResponseType(401)]
        public virtual async Task<IActionResult> GetWithFilter(
            [FromBody] GeneralFilter generalFilter)
        {
            // The total is counted with a fresh GeneralFilter that holds only Filters and
            // GlobalFilter, so the other fields of the request do not reduce it. Data is then read
            // with the full filter. The count is cast to int.
            RReturn<T> rr = new();
            if (UseTokenSecurity)
            {
                rr.TotalRecords = (int)await dbcontext.RowCountAsync<T>(
                    new GeneralFilter
                    {
                        Filters = generalFilter.Filters,
                        GlobalFilter = generalFilter.GlobalFilter
                    }, tokenInfo);
                rr.Data = await dbcontext.Listele<T>(generalFilter, tokenInfo, true);
            }
            else if (UseLangFilter)
            {
                // The client's filters are kept, and the LangId entry is added or overwritten. For
                // example, Filters {Name:[...]} becomes {Name:[...], LangId:[equal, and, LangId]}.
                // Both the count and the list see the change, because the request object itself is
                // modified.
                generalFilter.Filters ??= new();
                generalFilter.Filters["LangId"] =
                    new List<FilterObject>(){
                            new FilterObject(){
                               MatchMode="equal",
                               Operator="and",
                               Value = LangId
                            }
                        };
                rr.TotalRecords = (int)await dbcontext.RowCountAsync<T>(
                    new GeneralFilter
                    {
                        Filters = generalFilter.Filters,
                        GlobalFilter = generalFilter.GlobalFilter
                    });
                rr.Data = await dbcontext.Listele<T>(generalFilter);
            }
            else
            {
                rr.TotalRecords = (int)await dbcontext.RowCountAsync<T>(
                    new GeneralFilter
                    {
                        Filters = generalFilter.Filters,
                        GlobalFilter = generalFilter.GlobalFilter
                    });
                rr.Data = await dbcontext.Listele<T>(generalFilter);
            }

            return Ok(rr);
        }

        [ProducesResponseType(typeof(HttpTelvenorHata), 409)]
        [ProducesResponseType(typeof(HttpTelvenorHata), 500)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        public virtual async Task<IActionResult> GetById(long Id)
        {
            // Same branch order as Get. The anonymous object names the fields to match, so new {
            // Id, LangId } must match both. A missing row gives 404.
            T q;
            if (UseTokenSecurity)
                q = await dbcontext.FirstAsync<T>(new { Id }, tokenInfo);
            else if (UseLangFilter)
                q = await dbcontext.FirstAsync<T>(new { Id, LangId });
            else
                q = await dbcontext.FirstAsync<T>(new { Id });
            if (q is not null)
            {
                return Ok(q);
            }
            return NotFound();
        }
    }
}
