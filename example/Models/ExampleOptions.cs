using GalbeLor.Model.General.Attributes;
using GalbeLor.Model.General.Entities;

namespace GalbeLor.Example.Models;

/// <summary>
/// The example module's settings, one set per business, company and branch.
/// </summary>
public class ExampleOptions : OptionCoreBase
{
    /// <summary>
    /// Rows on one page of the product list.
    /// </summary>
    [OctaOptionInfo(ParamId = 1, GroupName = "Liste")]
    public int SayfaBoyutu { get; set; }

    /// <summary>
    /// Whether stock is tracked.
    /// </summary>
    [OctaOptionInfo(ParamId = 2, GroupName = "Genel")]
    public bool StokTakibi { get; set; }

    /// <summary>
    /// Currency of the prices.
    /// </summary>
    [OctaOptionInfo(ParamId = 3, GroupName = "Genel")]
    public string ParaBirimi { get; set; }
}
