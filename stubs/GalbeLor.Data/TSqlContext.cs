// Stand-in for the GalbeLor.Data package (not served by any registry): TSqlContext over Dapper,
// with SQLite standing in for SQL Server. A SQL Server connection string names the SQLite file by
// its Initial Catalog; the catalog queries on sys.Tables and INFORMATION_SCHEMA.COLUMNS are
// answered by views over SQLite's own schema. T-SQL that SQLite can't parse fails here.
using System.Data.Common;
using System.Text.Json;
using Dapper;
using GalbeLor.Data.CommandHelpers;
using GalbeLor.Data.MsSQL;
using GalbeLor.Model.General.ViewModel;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace GalbeLor.Data
{
    public enum ConnectionType
    {
        Select
    }

    /// <summary>
    /// A SQL command with the object that carries its parameters.
    /// </summary>
    public class TSqlExec
    {
        public string Command { get; set; }
        public object Item { get; set; }
    }

    public class TSqlContext
    {
        private const string CatalogViews = @"CREATE VIEW IF NOT EXISTS Tables AS SELECT name FROM sqlite_master WHERE type = 'table';
CREATE VIEW IF NOT EXISTS COLUMNS AS SELECT m.name AS TABLE_NAME, c.name AS COLUMN_NAME,
    lower(CASE WHEN instr(c.type, '(') > 0 THEN substr(c.type, 1, instr(c.type, '(') - 1) ELSE c.type END) AS DATA_TYPE
    FROM sqlite_master m JOIN pragma_table_info(m.name) c WHERE m.type = 'table';
ATTACH DATABASE @file AS sys;
ATTACH DATABASE @file AS INFORMATION_SCHEMA;";

        private readonly string file;
        private TokenInfo token;

        public TSqlContext(string connectionString, ConnectionType dataTip = ConnectionType.Select)
        {
            CommandHelperExtention.UseSql();
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            if (!builder.TryGetValue("Initial Catalog", out var catalog))
                throw new ArgumentException("The connection string names no Initial Catalog.", nameof(connectionString));
            file = Path.GetFullPath($"{catalog}.db");
        }

        public TSqlContext(IConfiguration configuration) : this(configuration.GetConnectionString("MSSQLConnection"))
        {
        }

        public TSqlContext(DbContext dbContext) : this(dbContext.Database.GetConnectionString())
        {
        }

        /// <summary>
        /// The user that the context writes for: AddAsync stamps OlusturanId, UpdateAsync DegistirenId.
        /// </summary>
        public void SetToken(TokenInfo tokenInfo) => token = tokenInfo;

        private async Task<SqliteConnection> OpenAsync()
        {
            var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Pooling = false }.ToString());
            await connection.OpenAsync();
            await connection.ExecuteAsync(CatalogViews, new { file });
            return connection;
        }

        public async Task<IEnumerable<T>> QueryAsync<T>(string sql, object param = null)
        {
            await using var connection = await OpenAsync();
            return await connection.QueryAsync<T>(sql, param);
        }

        public async Task<int> ExecuteAsync(string sql, object param = null)
        {
            await using var connection = await OpenAsync();
            return await connection.ExecuteAsync(sql, param);
        }

        public async Task<long> AddAsync<T>(T item, bool insertSetId = true)
        {
            Stamp(item, "OlusturanId");
            await using var connection = await OpenAsync();
            var id = await connection.ExecuteScalarAsync<long>(DatabaseCommandHelper.TakeInsertCommand(item, true), item);
            if (insertSetId) item.GetType().GetProperty("Id")?.SetValue(item, id);
            return id;
        }

        /// <summary>
        /// Updates the row by Id; returns the Id, or 0 when no row matched.
        /// </summary>
        public async Task<long> UpdateAsync<T>(T item)
        {
            Stamp(item, "DegistirenId");
            var type = item.GetType();
            var set = DatabaseCommandHelper.Columns(type).Where(p => p.Name != "Id").Select(p => $"[{p.Name}] = @{p.Name}");
            var rows = await ExecuteAsync($"UPDATE [{DatabaseCommandHelper.TableName(type)}] SET {string.Join(", ", set)} WHERE [Id] = @Id", item);
            return rows > 0 ? IdOf(item) : 0;
        }

        /// <summary>
        /// Deletes the row by Id; returns the Id, or 0 when no row matched.
        /// </summary>
        public async Task<long> RemoveAsync<T>(T item)
        {
            var rows = await ExecuteAsync($"DELETE FROM [{DatabaseCommandHelper.TableName(item.GetType())}] WHERE [Id] = @Id", item);
            return rows > 0 ? IdOf(item) : 0;
        }

        public Task<IEnumerable<T>> Listele<T>() => Select<T>(new Where());

        /// <summary>
        /// Each property of the filter is an equality condition.
        /// </summary>
        public Task<IEnumerable<T>> Listele<T>(object filter) => Select<T>(new Where().Equal(filter));

        /// <summary>
        /// The rows of the token's tenant.
        /// </summary>
        public Task<IEnumerable<T>> Listele<T>(TokenInfo tokenInfo) => Select<T>(new Where().Tenant(typeof(T), tokenInfo));

        public Task<IEnumerable<T>> Listele<T>(GeneralFilter generalFilter, TokenInfo tokenInfo = null, bool useToken = false) =>
            Select<T>(new Where().Filter(typeof(T), generalFilter).Tenant(typeof(T), useToken ? tokenInfo : null));

        public async Task<long> RowCountAsync<T>(GeneralFilter generalFilter, TokenInfo tokenInfo = null)
        {
            var where = new Where().Filter(typeof(T), generalFilter).Tenant(typeof(T), tokenInfo);
            await using var connection = await OpenAsync();
            return await connection.ExecuteScalarAsync<long>($"SELECT COUNT(*) FROM [{DatabaseCommandHelper.TableName(typeof(T))}]{where}", where.Parameters);
        }

        public async Task<T> FirstAsync<T>(object filter, TokenInfo tokenInfo = null) =>
            (await Select<T>(new Where().Equal(filter).Tenant(typeof(T), tokenInfo), " LIMIT 1")).FirstOrDefault();

        private async Task<IEnumerable<T>> Select<T>(Where where, string tail = "")
        {
            await using var connection = await OpenAsync();
            return await connection.QueryAsync<T>($"SELECT * FROM [{DatabaseCommandHelper.TableName(typeof(T))}]{where}{tail}", where.Parameters);
        }

        private void Stamp(object item, string column)
        {
            if (token != null) item.GetType().GetProperty(column)?.SetValue(item, token.UserId);
        }

        private static long IdOf(object item) => Convert.ToInt64(item.GetType().GetProperty("Id")?.GetValue(item));

        /// <summary>
        /// A WHERE clause built from conditions, with its parameters.
        /// </summary>
        private class Where
        {
            private readonly List<string> conditions = new();
            private int count;
            public DynamicParameters Parameters { get; } = new();

            private string Parameter(object value)
            {
                var name = $"@p{count++}";
                Parameters.Add(name, value is JsonElement element ? Plain(element) : value);
                return name;
            }

            public Where Equal(object filter)
            {
                foreach (var property in filter.GetType().GetProperties())
                    conditions.Add($"[{property.Name}] = {Parameter(property.GetValue(filter))}");
                return this;
            }

            public Where Tenant(Type type, TokenInfo tokenInfo)
            {
                if (tokenInfo == null) return this;
                foreach (var (column, value) in new[] { ("IsletmeId", tokenInfo.IsletmeKodu), ("FirmaId", tokenInfo.FirmaKodu), ("SubeId", tokenInfo.SubeKodu) })
                    if (type.GetProperty(column) != null) conditions.Add($"[{column}] = {Parameter(value)}");
                return this;
            }

            /// <summary>
            /// Filters: per column its conditions, joined by their Operator; GlobalFilter: the text
            /// in any string column.
            /// </summary>
            public Where Filter(Type type, GeneralFilter generalFilter)
            {
                var columns = DatabaseCommandHelper.Columns(type).ToDictionary(p => p.Name, StringComparer.OrdinalIgnoreCase);
                foreach (var (name, filters) in generalFilter?.Filters ?? new())
                {
                    if (!columns.TryGetValue(name, out var column))
                        throw new ArgumentException($"{type.Name} has no column {name}.");
                    var text = "";
                    foreach (var filter in filters)
                    {
                        if (!string.Equals(filter.MatchMode, "equal", StringComparison.OrdinalIgnoreCase))
                            throw new NotSupportedException($"MatchMode {filter.MatchMode} is not supported.");
                        var condition = $"[{column.Name}] = {Parameter(filter.Value)}";
                        text = text == "" ? condition : $"{text} {(string.Equals(filter.Operator, "or", StringComparison.OrdinalIgnoreCase) ? "OR" : "AND")} {condition}";
                    }
                    if (text != "") conditions.Add($"({text})");
                }
                var searched = columns.Values.Where(p => p.PropertyType == typeof(string)).ToList();
                if (!string.IsNullOrEmpty(generalFilter?.GlobalFilter) && searched.Any())
                {
                    var pattern = Parameter($"%{generalFilter.GlobalFilter}%");
                    conditions.Add($"({string.Join(" OR ", searched.Select(p => $"[{p.Name}] LIKE {pattern}"))})");
                }
                return this;
            }

            private static object Plain(JsonElement element) => element.ValueKind switch
            {
                JsonValueKind.String => element.GetString(),
                JsonValueKind.Number => element.TryGetInt64(out var number) ? number : element.GetDouble(),
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => null
            };

            public override string ToString() => conditions.Count == 0 ? "" : " WHERE " + string.Join(" AND ", conditions);
        }
    }
}
