/*
 * Converts between one option property and its flat OptionsModel row. ToOptionsModel reads the
 * property through reflection and turns its value into text, using ModulName for the module and
 * DefaultValue when the value is null. ValueToObject parses that text back into an int, double,
 * bool or string for the setters in the other part of the class. DefaultValue and ValueToObject
 * agree on formats, so text written by one is accepted by the other.
 */
using GalbeLor.Helper.Documentation;
using GalbeLor.Model.General.Attributes;
using GalbeLor.Model.General.Entities;
using System.Reflection;

namespace GalbeLor.Helper.Options;

/// <summary>
/// Parametreler sınıf helper methodlar.
/// </summary>
public static partial class OptionHelpers
{
    /// <summary>
    /// Builds one row for one attributed property. The ids come from the instance, ParamId and
    /// GroupName from the attribute, Name from the property, and the value is turned into text that
    /// ValueToObject can parse back.
    /// </summary>
    private static async Task<OptionsModel> ToOptionsModel<TOptionCoreBase>(this TOptionCoreBase optionCoreBase,
                                                                            PropertyInfo item,
                                                                            OctaOptionInfoAttribute vla) where TOptionCoreBase : OptionCoreBase
    {
        OptionsModel rval = new OptionsModel()
        {
            IsletmeId = optionCoreBase.IsletmeId,
            FirmaId = optionCoreBase.FirmaId,
            SubeId = optionCoreBase.SubeId,
            ParamId = vla.ParamId,
            Name = item.Name,
            GroupName = vla.GroupName,
            Modul = await ModulName<TOptionCoreBase>(optionCoreBase),
            Summary = item.GetSummary(),
        };

        // ParamType holds the short CLR type name with nullability removed, so int? and int both
        // give "Int32" and bool gives "Boolean".
        if (Nullable.GetUnderlyingType(item.PropertyType) != null)
        {
            rval.ParamType = Nullable.GetUnderlyingType(item.PropertyType)!.Name;
        }
        else
        {
            rval.ParamType = item.PropertyType.Name;
        }

        // A null value is stored as the type's default text rather than as null. For example, an
        // unset int? gives "0" and an unset bool? gives "False". A non-null value uses ToString,
        // so true becomes "True".
        if (item.GetValue(optionCoreBase) == null)
            rval.ParamValue = item.PropertyType.DefaultValue();
        else
            rval.ParamValue = item.GetValue(optionCoreBase)?.ToString();

        return rval;
    }

    /// <summary>
    /// Modül ismi
    /// </summary>
    /// <typeparam name="TOptionCoreBase"></typeparam>
    /// <returns></returns>
    public static async Task<string> ModulName<TOptionCoreBase>() where TOptionCoreBase : OptionCoreBase
    {
        // Waits about one millisecond before computing. The result depends only on the type
        // argument, never on an instance.
        await Task.Delay(TimeSpan.FromMilliseconds(1));
        // The module is the first two dot-separated segments of the type's full name. For example,
        // "GalbeLor.Stock.Settings.X" gives "GalbeLor.Stock". A type whose full name has no dot
        // makes val[1] throw IndexOutOfRangeException.
        string[] val = typeof(TOptionCoreBase).FullName!.Split(".");
        string? modul = val[0] + "." + val[1];
        return modul;
    }

    /// <summary>
    /// Modül ismi
    /// </summary>
    /// <typeparam name="TOptionCoreBase"></typeparam>
    /// <returns></returns>
    public static async Task<string> ModulName<TOptionCoreBase>(this TOptionCoreBase optionCoreBase) where TOptionCoreBase : OptionCoreBase
    {
        // The instance is never read, so callers may pass null, as ToOptionCoreBase does with
        // default(TOptionCoreBase).
        return await ModulName<TOptionCoreBase>();
    }

    /// <summary>
    /// Type değerine göre Default değer dönderir.
    /// </summary>
    /// <param name="type"></param>
    /// <returns></returns>
    public static string DefaultValue(this Type type)
    {
        // Produces text that ValueToObject accepts for the same type: "0" parses as both int and
        // double, and "False" parses as bool. Every other type, string included, gets an empty
        // string.
        if (type == typeof(int) || type == typeof(Int32) || type == typeof(double) || type == typeof(int?) || type == typeof(Int32?) || type == typeof(double?))
            return "0";
        else if (type == typeof(bool?) || type == typeof(bool))
            return "False";
        else if (type == typeof(string))
            return "";

        return "";
    }

    /// <summary>
    /// String değeri property değerine dönüştürür. Nullable desteği de mevcuttur. Fakat desteklenmeyen (object, DateTime...gibi) datatypelar atılır.  
    /// </summary>
    /// <param name="val"></param>
    /// <param name="type"></param>
    /// <returns></returns>
    public static object ValueToObject(this string? val, Type type)
    {
        // Numeric text goes through TryParse, so null, empty or malformed text throws the
        // conversion-error AlpataException. The result is boxed as the non-nullable type, which
        // SetValue also accepts for a nullable property.
        if (type == typeof(int) || type == typeof(int) || type == typeof(double) || type == typeof(int?) || type == typeof(int?) || type == typeof(double?))
        {
            // Double is tested first because the outer condition also admits double. Anything left
            // here is int or int?, so "3.5" for an int property fails Int32.TryParse and throws.
            if (type == typeof(double) || type == typeof(double?))
            {
                bool fd = double.TryParse(val, out double d);

                if (fd == false)
                    throw new Alpata.Exceptions.AlpataException<GalbeLor.OPExceptions.HelperHataKods>(GalbeLor.OPExceptions.HelperHataKods.db_sabit_conf_tanimi_confTanimiAttributeDegerDonusumHatas);

                return d;
            }

            bool fg = Int32.TryParse(val, out int i);

            if (fg == false)
                throw new Alpata.Exceptions.AlpataException<GalbeLor.OPExceptions.HelperHataKods>(GalbeLor.OPExceptions.HelperHataKods.db_sabit_conf_tanimi_confTanimiAttributeDegerDonusumHatas);

            return i;
        }
        else if (type == typeof(bool?) || type == typeof(bool))
        {
            // bool.TryParse accepts "True" or "False" in any letter case, which matches what
            // ToString and DefaultValue write.
            bool fg = bool.TryParse(val, out bool i);

            if (fg == false)
                throw new Alpata.Exceptions.AlpataException<GalbeLor.OPExceptions.HelperHataKods>(GalbeLor.OPExceptions.HelperHataKods.db_sabit_conf_tanimi_confTanimiAttributeDegerDonusumHatas);

            return i;
        }
        else if (type == typeof(string))
        {
            // The literal text "null" becomes an empty string, while a real null passes through
            // unchanged.
            return (val == "null" ? "" : val)!;
        }

        // Any other property type, such as DateTime, gets an empty string instead of a parsed
        // value.
        return "";
    }
}
