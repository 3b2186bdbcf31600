/*
 * Builds SQL Server schema scripts from attributed model classes and can run them. GetTable reads
 * a type's Table, column and constraint attributes into a TelvenorTable. DbDiff checks sys.Tables
 * for that name and returns one of three things: the model's own view SQL, a full CREATE script,
 * or ALTER statements for columns that GetDbTable does not find in the database. LocalToSqlProp
 * maps type names to column types for both kinds of script. DbUpdate and DbUpdateAll run the
 * result on the shared dbContext, and DbUpdateAll collects one status line per type found in the
 * filter namespace.
 */
using GalbeLor.Data;
using GalbeLor.Data.MsSQL;
using GalbeLor.Helper.DbDiff.Models;
using Telvenor.Exceptions;
using GalbeLor.Model.General.Attributes;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data;
using System.Reflection;

namespace GalbeLor.Helper.DbDiff
{
    public class DbDiffManager
    {
        public TSqlContext dbContext { get; set; }

        /// <summary>
        /// DbUpdateAll uses this in two ways: as the name of the assembly to load, and as the text
        /// a type's full name must contain.
        /// </summary>
        private string FilterNameSpace { get; set; }

        /// <param name="filterNameSpace">Find Type From Given Assembly and Namespace</param>
        public DbDiffManager(string connectionString, string filterNameSpace = "Telvenor.Model.General")
        {
            CommandHelperExtention.UseSql();
            dbContext = new TSqlContext(connectionString: connectionString);
            FilterNameSpace = filterNameSpace;
        }

        /// <summary>
        /// Matches by substring, not by exact namespace, so with the default filter a type in
        /// Telvenor.Model.General.Entities is included too; types whose FullName is null are
        /// dropped.
        /// </summary>
        public static Type[] GetTypesInNamespace(Assembly assembly, string nameSpace)
        {
            return assembly.GetTypes()
                .Where(t => t.FullName != null && t.FullName.Contains(nameSpace))
                .ToArray();
        }

        /// <summary>
        /// Throws TableAttributeYok when the type has no Table attribute. An empty name is used when
        /// the attribute carries no name.
        /// </summary>
        public static TelvenorTable GetTable(Type t)
        {
            // Inherit is false, so only a Table attribute declared on t itself counts; one that
            // exists only on a base class leads to the TableAttributeYok error.
            var tTableAttributes = t.GetCustomAttributes(typeof(TableAttribute), false);

            if (!tTableAttributes.Any())
            {
                throw new TelvenorException<HelperHataKods>(HelperHataKods.TableAttributeYok);
            }

            var tableName = (tTableAttributes.First() as TableAttribute)?.Name ?? "";

            var columns = new List<TelvenorColumn>();

            //Model base mi
            var ModelBase = t.BaseType == typeof(Model.General.Entities.ModelBase);

            var ModelCoreBase = t.BaseType == typeof(Model.General.Entities.ModelCoreBase);

            // When the direct base is ModelBase or ModelCoreBase, any property whose name also
            // exists on that base is skipped, so only the model's own properties become columns. A
            // class that derives through an intermediate class matches neither flag and keeps
            // every property.
            foreach (var prop in t.GetProperties())
            {
                if (ModelBase && typeof(Model.General.Entities.ModelBase).GetProperties().Any(a => a.Name == prop.Name))
                {
                    continue;
                }

                if (ModelCoreBase && typeof(Model.General.Entities.ModelCoreBase).GetProperties().Any(a => a.Name == prop.Name))
                {
                    continue;
                }

                var attrNotMapped = prop.GetCustomAttributes(typeof(NotMappedAttribute), false);

                var attrForeignKey = prop.GetCustomAttributes(typeof(ForeignKeyAttribute), false);



                // A NotMapped property produces no column, whatever other attributes it carries.
                if (!attrNotMapped.Any())
                {
                    var attrRequired = prop.GetCustomAttributes(typeof(RequiredAttribute), false);

                    var attrStringLength = prop.GetCustomAttributes(typeof(StringLengthAttribute), false);

                    var attrKey = prop.GetCustomAttributes(typeof(KeyAttribute), false);

                    var attrIndexKey = prop.GetCustomAttributes(typeof(IndexKeyAttribute), false);

                    var attrDefault = prop.GetCustomAttributes(typeof(DefaultValueAttribute), false);

                    // PropType is the CLR short name, for example "Int64" rather than "long", of the
                    // underlying type for a nullable one. StringLength of 0 means no length was set.
                    var column = new TelvenorColumn
                    {
                        Name = prop.Name,
                        PropType = (Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType).Name,
                        Required = attrRequired.Any(),
                        StringLength = attrStringLength.Any() ? (attrStringLength.First() as StringLengthAttribute).MaximumLength : 0,
                        Key = attrKey.Any(),
                        ForeignKey = attrForeignKey.Any() ? (attrForeignKey.First() as ForeignKeyAttribute).Name : ""
                    };

                    // Unique stays false without IndexKey; when it is set, DbDiff adds a UNIQUE
                    // constraint, but only in the CREATE script.
                    if (attrIndexKey.Any())
                    {
                        column.Unique = (attrIndexKey.First() as IndexKeyAttribute).IsUnique;
                    }

                    if (attrDefault.Any())
                    {
                        column.Default = ((attrDefault.First()) as DefaultValueAttribute).Value;
                    }

                    columns.Add(column);
                }
            }

            var sql = string.Empty;

            // Only names starting with the case-sensitive prefix Vw are treated as views. The type
            // needs a public parameterless constructor and a CreateAlterSql property. If creating
            // the instance or reading the property throws, the catch leaves sql empty, and DbDiff
            // then handles the type like a table.
            if (tableName.StartsWith("Vw"))
            {
                try
                {
                    sql = t.GetProperty("CreateAlterSql").GetValue(Activator.CreateInstance(t)).ToString();
                }
                catch (Exception ex)
                {

                }
            }

            var table = new TelvenorTable
            {
                TableName = tableName,
                Columns = columns,
                Sql = sql,
                IsModelBase = ModelBase,
                IsModelCoreBase = ModelCoreBase
            };

            return table;
        }

        /// <summary>
        /// Returns an empty string when the table exists and every model column name is already
        /// present; DbUpdate and DbUpdateAll treat that as nothing to run.
        /// </summary>
        public async Task<string> DbDiff(Type table)
        {
            var item = GetTable(table);

            // A view model's own CreateAlterSql creates or alters the view.
            if (!string.IsNullOrEmpty(item.Sql))
                return item.Sql;

            // Existence is decided by name alone, and the mapped rows are used only to see whether
            // any came back.
            var dbtables = await dbContext.QueryAsync<TelvenorTable>("SELECT name TableName FROM sys.Tables where name=@TableName", new { item.TableName });

            if (!dbtables.Any())
            {
                // Each column flagged Unique yields one UNIQUE NONCLUSTERED constraint named UK_
                // plus the table and column names; with no such columns the string is empty.
                var uniqColumnList = string.Join("", item.Columns.Where(w => w.Unique).Select(s => (string)$"ALTER TABLE [dbo].[{item.TableName}] ADD  CONSTRAINT [UK_{item.TableName}_{s.Name}] UNIQUE NONCLUSTERED \n(\n\t[{s.Name}] ASC\n)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, IGNORE_DUP_KEY = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = OFF) ON [PRIMARY]\n"));

                // The ForeignKey attribute's name is used as the referenced table, always on its
                // [Id] column, and the constraint is added WITH CHECK and then enabled. For a
                // column CustomerId with ForeignKey("Customer") in table Order, this gives
                // FK_Order_Customer referencing [dbo].[Customer] ([Id]).
                var foreginKeyColumnList = string.Join("", item.Columns.Where(w => !string.IsNullOrEmpty(w.ForeignKey)).Select(s => (string)$"ALTER TABLE [dbo].[{item.TableName}]  WITH CHECK ADD  CONSTRAINT [FK_{item.TableName}_{s.ForeignKey}] FOREIGN KEY([{s.Name}])\nREFERENCES [dbo].[{s.ForeignKey}] ([Id])\n\nALTER TABLE [dbo].[{item.TableName}] CHECK CONSTRAINT [FK_{item.TableName}_{s.ForeignKey}]\n"));


                // The base columns are written by hand, the model's own come from item.Columns. The
                // primary key always targets [Id].
                var createTableSql = $@"
            SET ANSI_NULLS ON

SET QUOTED_IDENTIFIER ON

CREATE TABLE [dbo].[{item.TableName}](
	{(item.IsModelCoreBase ? @"[Id] [bigint] IDENTITY(1,1) NOT NULL,
	[Silindi] [bit] NOT NULL,
	[Revizyon] [bigint] NOT NULL,
	[OlusturmaTarih] [datetime2](7) NOT NULL,
	[DegisiklikTarih] [datetime2](7) NULL,
	[OlusturanId] [bigint] NOT NULL,
	[DegistirenId] [bigint] NULL,
	[Guid] [uniqueidentifier] NOT NULL,
	[Aktif] [bit] NOT NULL,
	[Onaylandi] [bit] NOT NULL," : "")}
	{string.Join(",\n\t", item.Columns.Select(s => $"[{s.Name}] {LocalToSqlProp(s.PropType, s.StringLength)}{(s.Required ? " NOT NULL" : " NULL")}"))}
) ON [PRIMARY]

ALTER TABLE [dbo].[{item.TableName}] ADD  CONSTRAINT [PK_{item.TableName}] PRIMARY KEY CLUSTERED 
(
	[Id] ASC
)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, IGNORE_DUP_KEY = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]

SET ANSI_PADDING ON

{uniqColumnList}

{foreginKeyColumnList}

{(item.IsModelCoreBase ? 
$@"ALTER TABLE [dbo].[{item.TableName}] ADD  CONSTRAINT [DF_{item.TableName}_Silindi]  DEFAULT ((0)) FOR [Silindi]

ALTER TABLE [dbo].[{item.TableName}] ADD  CONSTRAINT [DF_{item.TableName}_Revizyon]  DEFAULT ((0)) FOR [Revizyon]

ALTER TABLE [dbo].[{item.TableName}] ADD  CONSTRAINT [DF_{item.TableName}_OlusturmaTarih]  DEFAULT (getdate()) FOR [OlusturmaTarih]

ALTER TABLE [dbo].[{item.TableName}] ADD  CONSTRAINT [DF_{item.TableName}_OlusturanId]  DEFAULT ((-1)) FOR [OlusturanId]

ALTER TABLE [dbo].[{item.TableName}] ADD  CONSTRAINT [DF_{item.TableName}_Guid]  DEFAULT (newid()) FOR [Guid]

ALTER TABLE [dbo].[{item.TableName}] ADD  CONSTRAINT [DF_{item.TableName}_Aktif]  DEFAULT ((0)) FOR [Aktif]

ALTER TABLE [dbo].[{item.TableName}] ADD  CONSTRAINT [DF_{item.TableName}_Onaylandi]  DEFAULT ((0)) FOR [Onaylandi]
" : "")}
";

                // Property-level DefaultValue settings are not used in this script.
                return createTableSql;
            }
            else
            {
                // GetDbTable fills only the column names and types; its TableName is left unset.
                var dbtable = await GetDbTable(item.TableName);

                // A model column counts as missing when no database column has exactly the same
                // name, compared ordinally. Each missing column gets its own ALTER TABLE ADD line
                // with only its name and mapped type; for example, Kod as String with length 50
                // gives ALTER TABLE T ADD Kod varchar(50), with no NULL clause and no constraints.
                var sql = string.Join("", item.Columns.Where(w => dbtable != null && dbtable.Columns.All(a => w.Name != a.Name)).Select(s => (string)$"ALTER TABLE {item.TableName} ADD {s.Name} {LocalToSqlProp(s.PropType, s.StringLength)}\n"));

                return sql;
            }
        }

        /// <summary>
        /// DbDiff runs outside the try, so a missing Table attribute or a failed lookup query
        /// reaches the caller as an exception. Only errors from executing the script become the
        /// returned error string with message and stack trace, and an empty script is skipped and
        /// still reports the success text.
        /// </summary>
        public async Task<string> DbUpdate(Type table)
        {
            var result = await DbDiff(table);
            try
            {
                if (!string.IsNullOrEmpty(result)) await dbContext.ExecuteAsync(result);

                return "Başarılı";
            }
            catch (Exception ex)
            {
                return "Hata - " + ex.Message + " - " + ex.StackTrace;
            }
        }

        public async Task<List<string>> DbUpdateAll()
        {
            var result = new List<string>();

            // Assembly.Load takes the filter string as the assembly name, so the assembly and the
            // namespace must share it; a load failure is not caught inside this method.
            var typelist = GetTypesInNamespace(Assembly.Load(FilterNameSpace), FilterNameSpace);

            foreach (var table in typelist)
            {
                try
                {
                    // A type without a Table attribute gives its error row, and the loop goes on.
                    var diff = await DbDiff(table);

                    if (!string.IsNullOrEmpty(diff))
                    {
                        // k is whatever ExecuteAsync returns, written after the type name
                        // unchanged.
                        var k = await dbContext.ExecuteAsync(diff);

                        result.Add(table.FullName + " - " + k.ToString());
                    }
                    else
                    {
                        result.Add(table.FullName + " - Fark yok");
                    }
                }
                catch (Exception ex)
                {
                    result.Add(table.FullName + " - Hata - " + ex.Message);
                }
            }

            return result;
        }

        public async Task<TelvenorTable> GetDbTable(string tableName)
        {
            // Filters by table name only, across all schemas, and maps each SQL type to a C#
            // keyword name; a type outside the list comes back as UNKNOWN_ followed by the SQL
            // type name. A table that does not exist yields an empty column list.
            var columns = (await dbContext.QueryAsync<TelvenorColumn>(@"
SELECT COLUMN_NAME Name, 
        CASE DATA_TYPE
            WHEN 'bigint' THEN 'long'  
            WHEN 'binary' THEN 'byte[]'  
            WHEN 'bit' THEN 'bool'  
            WHEN 'char' THEN 'string'  
            WHEN 'date' THEN 'DateTime'  
            WHEN 'datetime' THEN 'DateTime'  
            WHEN 'datetime2' then 'DateTime'  
            WHEN 'datetimeoffset' THEN 'DateTimeOffset'  
            WHEN 'decimal' THEN 'decimal'  
            WHEN 'float' THEN 'float'  
            WHEN 'image' THEN 'byte[]'  
            WHEN 'int' THEN 'int'  
            WHEN 'money' THEN 'decimal'  
            WHEN 'nchar' THEN 'char'  
            WHEN 'ntext' THEN 'string'  
            WHEN 'numeric' THEN 'decimal'  
            WHEN 'nvarchar' THEN 'string'  
            WHEN 'real' THEN 'double'  
            WHEN 'smalldatetime' THEN 'DateTime'  
            WHEN 'smallint' THEN 'short'  
            WHEN 'smallmoney' THEN 'decimal'  
            WHEN 'text' THEN 'string'  
            WHEN 'time' THEN 'TimeSpan'  
            WHEN 'timestamp' THEN 'DateTime'  
            WHEN 'tinyint' THEN 'byte'  
            WHEN 'uniqueidentifier' THEN 'Guid'  
            WHEN 'varbinary' THEN 'byte[]'  
            WHEN 'varchar' THEN 'string'  
            ELSE 'UNKNOWN_' + DATA_TYPE  
        END PropType  
FROM INFORMATION_SCHEMA.COLUMNS
WHERE TABLE_NAME = @TableName", new { TableName = tableName })).ToList();

            return new TelvenorTable { Columns = columns };
        }

        /// <summary>
        /// Accepts both keyword and CLR names. Any other type, including String, falls
        /// through to varchar, with a length of 0 becoming MAX; for example ("String", 50) gives
        /// varchar(50).
        /// </summary>
        public static string LocalToSqlProp(string propType, int stringLength)
        {
            // Matching is exact and case-sensitive. Char, as produced by GetTable, therefore
            // reaches the default arm and becomes varchar rather than nchar, and DateTime always
            // becomes datetime2.
            return propType switch
            {
                "long" => "bigint",
                "byte[]" => "binary",
                "bool" => "bit",
                "Boolean" => "bit",
                "DateTime" => "datetime2",
                "DateTimeOffset" => "datetimeoffset",
                "decimal" => "decimal",
                "float" => "float",
                "Int32" => "int",
                "Int64" => "bigint",
                "Int16" => "smallint",
                "Byte" => "tinyint",
                "Decimal" => "decimal",
                "Double" => "float",
                "Single" => "real",
                "char" => "nchar",
                "double" => "real",
                "short" => "smallint",
                "TimeSpan" => "time",
                "byte" => "tinyint",
                "Guid" => "uniqueidentifier",
                _ => $"varchar({(stringLength == 0 ? "MAX" : stringLength)})",
            };
        }

    }
}
