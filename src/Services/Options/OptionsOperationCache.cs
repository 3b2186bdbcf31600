/*
 * Loads and stores the settings of one option type, TOptionCoreBase, held as OptionsModel rows.
 * Each row carries a module, the IsletmeId, FirmaId and SubeId values, and one parameter. Every
 * method takes the module name from OptionHelpers.ModulName for the type. Reads list rows through
 * TSqlContext and fold them into an option object with OptionHelpers. SetParam reads the current
 * object, changes one parameter and saves it with an insert-or-update command.
 * SetParamsFromDatabase copies each IsletmeId/FirmaId/SubeId group of the module into the NoSQL
 * store.
 */
using GalbeLor.Data;
using GalbeLor.Helper.Options;
using GalbeLor.Helper.Services.NoSqlService;
using GalbeLor.Helper.Services.Options.TSqlHelpers;
using GalbeLor.Model.General.Entities;
using GalbeLor.Model.General.ViewModel;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace GalbeLor.Helper.Services.Options
{
    public static class OptionsOperationCache<TOptionCoreBase> where TOptionCoreBase : OptionCoreBase, new()
    {
        public static async Task<Collection<OptionsModel>> GetOptionsFromDb(FilterOption filterOption, TSqlContext sqlContext)
        {
            // The caller's filterOption is changed in place: its Modul is overwritten before the
            // query runs.
            filterOption.Modul = await OptionHelpers.ModulName<TOptionCoreBase>();
            var pcollec = await GetOptionsFromDb(sqlContext, filterOption);
            return pcollec;
        }

        private static async Task<Collection<OptionsModel>> GetOptionsFromDb(TSqlContext sqlContext, object filtermodel)
        {
            var paramlist = await sqlContext.Listele<OptionsModel>(filtermodel);
            List<OptionsModel> optionsModels = new();
            // A null result from Listele yields an empty collection rather than null.
            if (paramlist != null)
                optionsModels = paramlist.ToList();
            Collection<OptionsModel> collection = new(optionsModels);
            return collection;
        }

        public static async Task<TOptionCoreBase> GetParams(FilterOption filter, TSqlContext sqlContext)
        {
            // As in GetOptionsFromDb, the passed filter's Modul is overwritten on the caller's
            // object.
            filter.Modul = await OptionHelpers.ModulName<TOptionCoreBase>();
            var paramlist = await sqlContext.Listele<OptionsModel>(filter);
            if (paramlist is not null)
            {
                var optionsModels = paramlist.ToList();
                Collection<OptionsModel> collection = new(optionsModels);
                // Only the first converted object is returned, and FirstOrDefault gives null when
                // the conversion yields none.
                var retItem = (await OptionHelpers.ToOptionCoreBase<TOptionCoreBase>(collection)).FirstOrDefault();
                return retItem;
            }
            else
                return null;
        }

        public static async Task<TOptionCoreBase> GetParams(TokenInfo token, TSqlContext sqlContext)
        {
            // The filter is built from the token's IsletmeKodu, FirmaKodu and SubeKodu. Modul is
            // set here and then set again by the overload it calls.
            FilterOption paramsExtendFilterBase = new()
            {
                IsletmeId = token.IsletmeKodu,
                FirmaId = token.FirmaKodu,
                SubeId = token.SubeKodu,
                Modul = await OptionHelpers.ModulName<TOptionCoreBase>()
            };
            return await GetParams(paramsExtendFilterBase, sqlContext);
        }

        public static async Task<Collection<OptionsModel>> GetParamList(FilterOption filter, TSqlContext sqlContext)
        {
            var retItem = await GetParams(filter, sqlContext);
            // When no object is stored, the result is an empty collection, not null; otherwise the
            // object is turned back into option rows.
            if (retItem == null)
                return new Collection<OptionsModel>();
            return await OptionHelpers.ToOptionModel(retItem);
        }

        public static async Task<OptionsModel> SetParam(FilterOption filter, string paramname, string paramvalue, TSqlContext sqlContext)
        {
            var currentparams = await GetParams(filter, sqlContext);
            // When nothing is stored yet, a new TOptionCoreBase carrying only the three ids from
            // the filter becomes the base for the change. The first SetParam for that combination
            // therefore leads to an insert.
            if (currentparams == null)
            {
                currentparams = new TOptionCoreBase();
                currentparams.IsletmeId = filter.IsletmeId;
                currentparams.FirmaId = filter.FirmaId;
                currentparams.SubeId = filter.SubeId;
            }
            var updateItem = await OptionHelpers.SetOptionValue(currentparams, paramname, paramvalue);
            updateItem.Modul = await OptionHelpers.ModulName<TOptionCoreBase>();
            // The OptionSave command inserts or updates one row matched by name, the three ids and
            // the module, with updateItem supplying the SQL parameter values.
            await sqlContext.ExecuteAsync(new OptionsDataSqlHelper().OptionSave(updateItem).Command, updateItem);
            return updateItem;
        }

        public static async Task SetParamsFromDatabase( TSqlContext sqlContext,INoSqlService noSqlService)
        {
            var modul = await OptionHelpers.ModulName<TOptionCoreBase>();
            // Every row of the module is read regardless of ids, and the rows are grouped in
            // memory afterwards.
            var paramlist = await sqlContext.QueryAsync<OptionsModel>(OptionsDataSqlHelper.GetOptionListByModul().Command,
                new FilterOption() { Modul = modul });
            var optionsModels = paramlist.ToList();
            // Distinct on the anonymous type compares all three ids by value, giving one entry per
            // distinct combination.
            var isletmelist = optionsModels.Select(g => new { g.IsletmeId, g.FirmaId, g.SubeId }).Distinct().ToList();
            foreach (var item in isletmelist)
            {
                // For example, module name M with ids 1, 2 and 3 gives the key M:1:2:3.
                var key = $"{modul}:{item.IsletmeId}:{item.FirmaId}:{item.SubeId}";

                Collection<OptionsModel> collection = new(optionsModels.Where(w => w.IsletmeId == item.IsletmeId && w.FirmaId == item.FirmaId && w.SubeId == item.SubeId).ToList());
                var ritem = (await OptionHelpers.ToOptionCoreBase<TOptionCoreBase>(collection)).FirstOrDefault();
                // The entry is written with no expiry into the default collection, replacing any
                // entry already stored under the key.
                await noSqlService.Set<TOptionCoreBase>(key, ritem, null);
            }
        }
    }
}
