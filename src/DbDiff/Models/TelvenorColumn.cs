/*
 * Holds one column, described either by a model property's attributes through GetTable or by a
 * database row through GetDbTable, which fills only Name and PropType.
 */
namespace GalbeLor.Helper.DbDiff.Models
{
    public class TelvenorColumn
    {
        public string Name { get; set; }

        public string PropType { get; set; }

        public bool Required { get; set; }

        public int StringLength { get; set; }

        public bool Key { get; set; }

        public string ForeignKey { get; set; }

        public bool Unique { get; set; }

        public object Default { get; set; }
    }
}
