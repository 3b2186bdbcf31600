/*
 * Maps option objects to and from flat OptionsModel rows by reflection over the public properties
 * of the compile-time type argument. OctaOptionInfoAttribute marks which properties are options,
 * and its ParamId identifies each one. ToOptionModel flattens one object into rows.
 * ToOptionCoreBase rebuilds objects from rows, one per IsletmeId/FirmaId/SubeId triple, and writes
 * each row through SetOptionValue. The Get and Set overloads find a single property by ParamId or
 * by name. The Set overloads convert text with ValueToObject, write the property, and return the
 * refreshed row from ToOptionsModel.
 */
using Alpata.Exceptions;
using GalbeLor.Helper.Documentation;
using GalbeLor.Model.General.Attributes;
using GalbeLor.Model.General.Entities;
using System.Collections.ObjectModel;
using System.Reflection;
using static GalbeLor.OPExceptions.HelperHataKods;

namespace GalbeLor.Helper.Options;

/// <summary>
/// Parametreler sınıf helper methodlar.
/// </summary>
public static partial class OptionHelpers
{
    /// <summary>
    /// OpyionModeli dtaşıyan nesneyi OptionsModel 'e dönüştürür.
    /// </summary>
    /// <typeparam name="TOptionCoreBase"></typeparam>
    /// <param name="optionCoreBase"></param>
    /// <returns></returns>
    public static async Task<Collection<OptionsModel>> ToOptionModel<TOptionCoreBase>(this TOptionCoreBase optionCoreBase) where TOptionCoreBase : OptionCoreBase
    {
        Collection<OptionsModel> retval = new Collection<OptionsModel>();
        // typeof(TOptionCoreBase) is the compile-time type, so properties that exist only on a
        // derived runtime type are not seen.
        PropertyInfo[] types = typeof(TOptionCoreBase).GetProperties();

        foreach (var item in types)
        {
            // Inherited attributes are included. A property without an OctaOptionInfoAttribute
            // adds no row, and an object with no such property yields an empty collection.
            var att = item.GetCustomAttributes(true);

            foreach (var val in att)
            {
                if (val is OctaOptionInfoAttribute)
                {
                    var vla = val as OctaOptionInfoAttribute;
                    retval.Add(await ToOptionsModel(optionCoreBase, item, vla!));
                }
            }
        }

        return retval;
    }



    /// <summary>
    /// OptionsModel değerlerini OptionCore sınıfına dönüştürür. Sınıf dönüşüm işlemi için OctaOptionInfo attribute kullanılır. 
    /// </summary>
    /// <typeparam name="TOptionCoreBase"></typeparam>
    /// <param name="optionsmodels"></param>
    /// <returns></returns>
    public static async Task<Collection<TOptionCoreBase>> ToOptionCoreBase<TOptionCoreBase>(this Collection<OptionsModel> optionsmodels) where TOptionCoreBase : OptionCoreBase, new()
    {
        // Every row must belong to the module of TOptionCoreBase, and a single mismatch throws
        // before anything is built. An empty collection passes this check and returns an empty
        // result.
        string modul = await ModulName<TOptionCoreBase>(default(TOptionCoreBase)!);
        int gm = optionsmodels.Count(t => t.Modul != modul);

        if (gm > 0)
            throw new AlpataException<HelperHataKods>(db_sabit_conf_tanimi_optionsModellerinModulLeriFarkli);


        Collection<TOptionCoreBase> com = new Collection<TOptionCoreBase>();

        // One object is created per distinct IsletmeId/FirmaId/SubeId triple. For example, rows
        // for (1,1,1), (1,1,1) and (1,1,2) give two objects, and the first receives two values.
        var ifsl = optionsmodels.GroupBy(t => new { t.IsletmeId, t.FirmaId, t.SubeId }).ToList();

        foreach (var item in ifsl.Select(s => s.Key))
        {
            // Rows are selected again by the group key, which yields the same rows as the group
            // itself.
            var values = optionsmodels.Where(t => t.IsletmeId == item.IsletmeId && t.FirmaId == item.FirmaId && t.SubeId == item.SubeId);

            // Properties that no row names keep the values the parameterless constructor gives
            // them.
            var nOptionCoreBase = new TOptionCoreBase();
            {
                nOptionCoreBase.IsletmeId = item.IsletmeId;
                nOptionCoreBase.FirmaId = item.FirmaId;
                nOptionCoreBase.SubeId = item.SubeId;
            }

            foreach (var itemval in values)
            {
                // Rows are matched by Name, not ParamId. A name with no matching property is
                // skipped, and unparsable text throws and ends the whole conversion.
                await nOptionCoreBase.SetOptionValue(itemval);
            }

            com.Add(nOptionCoreBase);
        }

        return com;
    }

    /// <summary>
    /// Verilen parametre Id değerine ait OptionsModel nesnesini döndürür. Bulunamazsa null döner.
    /// </summary>
    /// <typeparam name="TOptionCoreBase"></typeparam>
    /// <param name="optionCoreBase"></param>
    /// <param name="paramId"></param>
    /// <returns></returns>
    public static async Task<OptionsModel?> GetOptionValue<TOptionCoreBase>(this TOptionCoreBase optionCoreBase, int paramId) where TOptionCoreBase : OptionCoreBase
    {
        // Returns the row for the first property whose attribute carries paramId, or null when
        // none does. The object is not changed.
        PropertyInfo[] types = typeof(TOptionCoreBase).GetProperties();

        foreach (var item in types)
        {
            var att = item.GetCustomAttributes(true);

            foreach (var val in att)
            {
                if (val is OctaOptionInfoAttribute)
                {
                    var vla = val as OctaOptionInfoAttribute;
                    if (vla!.ParamId == paramId)
                    {
                        var rval = await ToOptionsModel(optionCoreBase, item, vla);
                        return rval;
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Verilen parametre adına ait OptionsModel nesnesini döndürür. Bulunamazsa null döner.
    /// </summary>
    /// <typeparam name="TOptionCoreBase"></typeparam>
    /// <param name="optionCoreBase"></param>
    /// <param name="paramname"></param>
    /// <returns></returns>
    public static async Task<OptionsModel?> GetOptionValue<TOptionCoreBase>(this TOptionCoreBase optionCoreBase, string paramname) where TOptionCoreBase : OptionCoreBase
    {
        PropertyInfo[] types = typeof(TOptionCoreBase).GetProperties();

        foreach (var item in types)
        {
            // The name comparison is exact and case-sensitive. Once the named property is found
            // the search ends, and the result is null if that property lacks the attribute.
            if (item.Name == paramname)
            {
                var att = item.GetCustomAttributes(true);

                foreach (var val in att)
                {
                    if (val is OctaOptionInfoAttribute vla)
                    {
                        var rval = await ToOptionsModel(optionCoreBase, item, vla);
                        return rval;
                    }
                }

                return null;
            }
        }

        return null;
    }

    /// <summary>
    /// Optionmodel objesini gelen modele göre değiştirir.
    /// </summary>
    /// <typeparam name="TOptionCoreBase"></typeparam>
    /// <param name="optionCoreBase"></param>
    /// <param name="optionsModel"></param>
    /// <returns></returns>
    public static async Task SetOptionValue<TOptionCoreBase>(this TOptionCoreBase optionCoreBase, OptionsModel optionsModel) where TOptionCoreBase : OptionCoreBase
    {
        // Waits about one millisecond, then writes the first public property whose name equals
        // optionsModel.Name. The attribute is not checked here, and when no name matches the
        // object is left unchanged.
        await Task.Delay(TimeSpan.FromMilliseconds(1));
        PropertyInfo[] types = typeof(TOptionCoreBase).GetProperties();

        foreach (var item in types)
        {
            if (item.Name == optionsModel.Name)
            {
                // ParamValue is parsed for the property's declared type, so an int? property
                // receives a boxed int. A conversion failure throws before the property is
                // written.
                item.SetValue(optionCoreBase, optionsModel.ParamValue.ValueToObject(item.PropertyType));
                break;
            }
        }
    }

    /// <summary>
    /// Optionmodel objesini gelen modele göre değiştirir.
    /// </summary>
    /// <typeparam name="TOptionCoreBase"></typeparam>
    /// <param name="optionCoreBase"></param>
    /// <param name="paramId"></param>
    /// <param name="value"></param>
    /// <returns></returns>
    public static async Task<OptionsModel?> SetOptionValue<TOptionCoreBase>(this TOptionCoreBase optionCoreBase, int paramId, string? value) where TOptionCoreBase : OptionCoreBase
    {
        // Uses the same ParamId lookup as GetOptionValue, but writes the converted value before
        // building the returned row.
        PropertyInfo[] types = typeof(TOptionCoreBase).GetProperties();

        foreach (var item in types)
        {
            var att = item.GetCustomAttributes(true);

            foreach (var val in att)
            {
                if (val is OctaOptionInfoAttribute)
                {
                    var vla = val as OctaOptionInfoAttribute;
                    if (vla!.ParamId == paramId)
                    {
                        // Conversion runs before the write, so failing text leaves the property
                        // unchanged. The returned row is rebuilt from the stored value: "null" on
                        // a string property comes back as ParamValue "", while null on an int?
                        // property throws.
                        item.SetValue(optionCoreBase, value.ValueToObject(item.PropertyType));
                        var rval = await optionCoreBase.ToOptionsModel(item, vla);
                        return rval;
                    }
                }
            }
        }

        // No property carries paramId, so nothing is written and null is returned.
        return null;
    }

    /// <summary>
    /// Optionmodel objesini gelen modele göre değiştirir.
    /// </summary>
    /// <typeparam name="TOptionCoreBase"></typeparam>
    /// <param name="optionCoreBase"></param>
    /// <param name="paramname"></param>
    /// <param name="value"></param>
    /// <returns></returns>
    public static async Task<OptionsModel?> SetOptionValue<TOptionCoreBase>(this TOptionCoreBase optionCoreBase, string paramname, string? value) where TOptionCoreBase : OptionCoreBase
    {
        PropertyInfo[] types = typeof(TOptionCoreBase).GetProperties();

        foreach (var item in types)
        {
            // Unlike the name-based GetOptionValue, a named property without the attribute does
            // not stop the loop. In that case the method finishes with null and writes nothing.
            if (item.Name == paramname)
            {
                var att = item.GetCustomAttributes(true);

                foreach (var val in att)
                {
                    if (val is OctaOptionInfoAttribute vla)
                    {
                        // The returned row shows the converted value. For example, "TRUE" on a
                        // bool property is stored as true and comes back as ParamValue "True".
                        item.SetValue(optionCoreBase, value.ValueToObject(item.PropertyType));
                        var rval = await optionCoreBase.ToOptionsModel(item, vla);
                        return rval;
                    }
                }
            }
        }

        return null;
    }
}
