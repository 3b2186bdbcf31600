// Stand-in for the GalbeLor.Model.General package (not served by any registry): the entity
// base classes that GalbeLor.Helper uses, with the members its files call.
using System.ComponentModel.DataAnnotations.Schema;
using GalbeLor.Model.General.Interface;

namespace GalbeLor.Model.General.Interface
{
    public interface IModelCoreBase
    {
        long Id { get; set; }
    }
}

namespace GalbeLor.Model.General.Entities
{
    public class ModelBase : IModelCoreBase
    {
        public long Id { get; set; }
    }

    /// <summary>
    /// A ModelBase with the base columns that DbDiffManager's create script writes by hand.
    /// </summary>
    public class ModelCoreBase : ModelBase
    {
        public bool Silindi { get; set; }
        public long Revizyon { get; set; }
        public DateTime OlusturmaTarih { get; set; } = DateTime.Now;
        public DateTime? DegisiklikTarih { get; set; }
        public long OlusturanId { get; set; } = -1;
        public long? DegistirenId { get; set; }
        public Guid Guid { get; set; } = Guid.NewGuid();
        public bool Aktif { get; set; }
        public bool Onaylandi { get; set; }
    }

    /// <summary>
    /// Base of a module's settings class: one set of settings per business, company and branch.
    /// </summary>
    public class OptionCoreBase
    {
        public long IsletmeId { get; set; }
        public long FirmaId { get; set; }
        public long SubeId { get; set; }
    }

    /// <summary>
    /// One stored setting row.
    /// </summary>
    [Table("TblOptions")]
    public class OptionsModel : ModelBase
    {
        public long IsletmeId { get; set; }
        public long FirmaId { get; set; }
        public long SubeId { get; set; }
        public int ParamId { get; set; }
        public string Name { get; set; }
        public string GroupName { get; set; }
        public string Modul { get; set; }
        public string Summary { get; set; }
        public string ParamType { get; set; }
        public string ParamValue { get; set; }
    }
}

namespace GalbeLor.Model.General.Attributes
{
    /// <summary>
    /// Marks a settings property as a stored option.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public class OctaOptionInfoAttribute : Attribute
    {
        public int ParamId { get; set; }
        public string GroupName { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class IndexKeyAttribute : Attribute
    {
        public bool IsUnique { get; set; }
    }
}

namespace GalbeLor.Model.General.WebhookRequest
{
    public class WebhookRequest
    {
        public string Source { get; set; }
    }
}
