/*
 * Groups a table's name, columns, optional view SQL and base-class flags for building its schema
 * script.
 */
namespace GalbeLor.Helper.DbDiff.Models
{
    public class TelvenorTable
    {
        public string TableName { get; set; }
        public string Sql { get; set; }
        public List<TelvenorColumn> Columns { get; set; }

        public bool IsModelBase { get; set; }

        public bool IsModelCoreBase { get; set; }
    }
}
