// Stand-in for the GalbeLor.Data package (not served by any registry): SQLite stands in for SQL
// Server. Builds the SQL text for a model's table and sets Dapper up for SQLite's values.
using System.ComponentModel.DataAnnotations.Schema;
using System.Data;
using System.Globalization;
using System.Reflection;
using Dapper;

namespace GalbeLor.Data.CommandHelpers
{
    public static class DatabaseCommandHelper
    {
        /// <summary>
        /// The table of a model type: its [Table] name, else the class name.
        /// </summary>
        public static string TableName(Type type) => type.GetCustomAttribute<TableAttribute>()?.Name ?? type.Name;

        /// <summary>
        /// The public properties of simple types that are not [NotMapped].
        /// </summary>
        public static IEnumerable<PropertyInfo> Columns(Type type) => type.GetProperties()
            .Where(p => p.CanRead && p.CanWrite && IsSimple(p.PropertyType) && p.GetCustomAttribute<NotMappedAttribute>() == null);

        private static bool IsSimple(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime)
                || type == typeof(DateTimeOffset) || type == typeof(TimeSpan) || type == typeof(Guid) || type == typeof(byte[]);
        }

        /// <summary>
        /// The parameterised INSERT of the model's row, Id left to the database; with insertSetId
        /// it also selects the new Id.
        /// </summary>
        public static string TakeInsertCommand(object model, bool insertSetId)
        {
            var columns = Columns(model.GetType()).Where(p => p.Name != "Id").Select(p => p.Name).ToList();
            return $"INSERT INTO [{TableName(model.GetType())}] ({string.Join(", ", columns.Select(c => $"[{c}]"))}) VALUES ({string.Join(", ", columns.Select(c => "@" + c))})"
                + (insertSetId ? ";\nSELECT last_insert_rowid()" : "");
        }
    }
}

namespace GalbeLor.Data.MsSQL
{
    public static class CommandHelperExtention
    {
        private static int registered;

        /// <summary>
        /// Lets Dapper read SQLite's text values into Guid and DateTime properties; runs once.
        /// </summary>
        public static void UseSql()
        {
            if (Interlocked.Exchange(ref registered, 1) == 1) return;
            SqlMapper.AddTypeHandler(new GuidHandler());
            SqlMapper.AddTypeHandler(new DateTimeHandler());
        }

        private class GuidHandler : SqlMapper.TypeHandler<Guid>
        {
            public override Guid Parse(object value) => value is byte[] bytes ? new Guid(bytes) : Guid.Parse(value.ToString());
            public override void SetValue(IDbDataParameter parameter, Guid value) => parameter.Value = value.ToString();
        }

        private class DateTimeHandler : SqlMapper.TypeHandler<DateTime>
        {
            public override DateTime Parse(object value) => value is DateTime date ? date : DateTime.Parse(value.ToString(), CultureInfo.InvariantCulture);
            public override void SetValue(IDbDataParameter parameter, DateTime value) => parameter.Value = value;
        }
    }
}
