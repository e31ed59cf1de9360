using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;

namespace Zenrilin.DataProviders
{
	public class SqliteProvider : DataProvider, IDataProvider
	{
		/// <summary>
		/// Write-only through ConnectionString and read only by MakeConnection, so changing it
		/// after the connection opens has no effect.
		/// </summary>
		private string m_connectionString;
	
		public SqliteProvider()
		{
		}
	
		public override void Dispose()
		{
		    base.Dispose();
		}
	
		public string ConnectionString
		{
			set { m_connectionString = value; }
		}
	
		public override bool SupportsSchemaOnly => false;
		public override bool SupportsOverwritePrevention => false;
	
		/// <summary>
		/// Lists user tables only, because the LIKE filter drops SQLite's internal sqlite_ tables.
		/// The schema is the fixed literal 'main', so attached databases never appear.
		/// </summary>
		public const string tables_sql = @"SELECT 'main' as table_schema, name as table_name
FROM sqlite_master
WHERE type='table'
AND name NOT LIKE 'sqlite_%'
ORDER BY name";
	
		public const string table_ddl_sql = @"SELECT sql
FROM main.sqlite_master
WHERE type = 'table' AND name = @name";
	
		public const string views_sql = @"SELECT 'main' as table_schema, name as table_name
FROM sqlite_master
WHERE type='view'
AND name NOT LIKE 'sqlite_%'
ORDER BY name";
	
		public const string all_columns_sql = @"SELECT
    p.name as column_name,
    p.type as data_type,
    p.[notnull] as is_nullable,
    p.pk as is_primary_key,
    m.name as table_name
FROM sqlite_master m,
     pragma_table_info(m.name) p
WHERE m.type='table'
AND m.name NOT LIKE 'sqlite_%'
ORDER BY m.name, p.cid";
	
		/// <summary>
		/// The {0} placeholder receives the table name after EscapeIdentifier, so this query covers
		/// one table, unlike all_columns_sql.
		/// </summary>
		public const string columns_sql = @"SELECT p.name as column_name, p.type as data_type, p.[notnull] as is_nullable, p.pk as is_primary_key
FROM pragma_table_info({0}) p
ORDER BY p.cid";
	
		public const string links_sql = @"SELECT
    fk.id as constraint_name,
    'main' as table_schema,
    m.name as table_name,
    fk.'from' as column_name,
    'main' as referenced_table_schema,
    fk.'table' as referenced_table_name,
    fk.'to' as referenced_column_name
FROM sqlite_master m
JOIN pragma_foreign_key_list(m.name) fk
WHERE m.type='table'
AND m.name NOT LIKE 'sqlite_%'
ORDER BY m.name, fk.id, fk.seq";
	
		/// <summary>
		/// pk is the column's 1-based position in the primary key and 0 for non-key columns.
		/// Filtering pk &gt; 0 and ordering by it lists composite keys in key order.
		/// </summary>
		public const string all_primarykeys_sql = @"SELECT
    p.name as column_name,
    'main' as table_schema,
    m.name as table_name
FROM sqlite_master m
JOIN pragma_table_info(m.name) p
WHERE m.type='table'
AND p.pk > 0
AND m.name NOT LIKE 'sqlite_%'
ORDER BY m.name, p.pk";
	
		public const string primarykeys_sql = @"SELECT name as column_name FROM pragma_table_info({0}) WHERE pk > 0 ORDER BY pk";
	
		/// <summary>
		/// Expands every index of every table into its columns, then keeps indexes whose unique
		/// flag is 1. Any unique index counts as a constraint, whether a UNIQUE clause or CREATE
		/// UNIQUE INDEX produced it, and column_position keeps the columns in index order.
		/// </summary>
		public const string all_unique_constraints_sql = @"WITH index_columns AS (
    SELECT
        m.name AS table_name,
        il.name AS index_name,
        il.[unique] AS is_unique,
        ii.name AS column_name,
        ii.seqno AS column_position
    FROM sqlite_master m
    JOIN pragma_index_list(m.name) il
    JOIN pragma_index_info(il.name) ii
    WHERE m.type = 'table'
      AND m.name NOT LIKE 'sqlite_%'
)
SELECT
    'main' AS table_schema,
    table_name,
    column_name,
    index_name AS constraint_name
FROM index_columns
WHERE is_unique = 1
ORDER BY
    table_name,
    constraint_name,
    column_position
";
	
		protected override void MakeConnection()
		{
			// Idempotent, so callers invoke it before every command without opening a second
			// connection.
			if (m_connection != null) return;
	
			// The self-hosted check runs before any file access, so other installations fail even
			// with a valid connection string.
			if (!ApplicationSettings.IsSelfHosted) throw new ApplicationException("SQLite databases are only available in self-hosted installations.");
	
			SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder(m_connectionString);
			SqliteConnection connection = new SqliteConnection();
			connection.ConnectionString = builder.ConnectionString;
			try
			{
				connection.Open();
			}
			catch
			{
				// Disposing on a failed Open releases the native handle before the exception is
				// rethrown. m_connection stays null, so the next call tries again.
				connection.Dispose();
				throw;
			}
			m_connection = connection;
			_ = m_connection.ServerVersion;
		}
	
		/// <summary>
		/// Joins operands with SQLite's || concatenation operator. For example, ("a", "b", "c")
		/// gives "a || b || c", one item is returned unchanged, and no items give an empty string.
		/// </summary>
		public string Concat(params string[] items)
		{
			if (items.Length == 0) return string.Empty;
			StringBuilder builder = new StringBuilder();
			for (int i = 0; i < items.Length; i++)
			{
				if (i != 0) builder.Append(" || ");
				builder.Append(items[i]);
			}
			return builder.ToString();
		}
	
		public override DbParameter CreateParameter(string name, object value)
		{
			return new SqliteParameter(name, value);
		}
	
		public override DbParameter CreateQueryParameter(string name, object value)
		{
			return new SqliteParameter(name, value);
		}
	
		public override DbParameter CreateTypedParameter(string name, Zenrilin.Specification.DataType dataType)
		{
			DbType type = DbType.String;
			switch (dataType)
			{
				case Zenrilin.Specification.DataType.Bool: type = DbType.Boolean; break;
				case Zenrilin.Specification.DataType.Integer: type = DbType.Int64; break;
				case Zenrilin.Specification.DataType.Real: type = DbType.Double; break;
				case Zenrilin.Specification.DataType.Date: type = DbType.DateTime; break;
				case Zenrilin.Specification.DataType.Text: type = DbType.String; break;
				case Zenrilin.Specification.DataType.Unknown: type = DbType.String; break;
				default: type = DbType.String; break;
			}
	
			return new SqliteParameter(GetParameterSql(name), type);
		}
	
		public string DateLiteral(DateTime date)
		{
			// Keeps only the date part, quoted as 'yyyy-MM-dd' in invariant culture, so the time
			// of day is dropped.
			return string.Format("'{0}'", date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
		}
	
		public override string StringLiteral(string value)
		{
			// Doubles embedded single quotes, so it's becomes 'it''s'.
			return "'" + value.Replace("'", "''") + "'";
		}
	
		public override string EscapeIdentifier(string identifier)
		{
			// Doubles embedded double quotes, so a"b becomes "a""b".
			return "\"" + identifier.Replace("\"", "\"\"") + "\"";
		}
	
		protected override string GetRowLimitPostfixSql(int maxRows)
		{
			// For example, 100 gives "limit 100", which is appended after the query.
			return string.Format("limit {0}", maxRows);
		}
	
		public override object ConvertDateValue(object value, Zenrilin.Specification.DataType dataType, Zenrilin.Specification.Column column)
		{
			string stringValue = value as string;
			// A blank or whitespace-only string becomes null instead of going to
			// Convert.ToDateTime, which would throw on it.
			if (stringValue != null && string.IsNullOrWhiteSpace(stringValue)) return null;
	
			// Date values keep only the day, while every other type keeps time down to
			// milliseconds. The result is a string, not a DateTime.
			string format = dataType == Zenrilin.Specification.DataType.Date ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss.fff";
			if (value is global::System.DateTime)
			{
				DateTime dateValue = (DateTime)value;
				return dateValue.ToString(format, CultureInfo.InvariantCulture);
			}
			// Values that are not DateTime are parsed with invariant culture. A string that cannot
			// be parsed throws a FormatException.
			return Convert.ToDateTime(value, CultureInfo.InvariantCulture).ToString(format, CultureInfo.InvariantCulture);
		}
	
	
		public string GetFunctionSql(Zenrilin.Specification.CriterionFunction function, string fieldAlias)
		{
			switch (function)
			{
				case Zenrilin.Specification.CriterionFunction.None: return fieldAlias;
				case Zenrilin.Specification.CriterionFunction.Date: return "date(" + fieldAlias + ")";
				case Zenrilin.Specification.CriterionFunction.Year: return "cast(strftime('%Y', " + fieldAlias + ") as integer)";
				case Zenrilin.Specification.CriterionFunction.Month: return "cast(strftime('%m', " + fieldAlias + ") as integer)";
				// strftime returns the month as text such as '05'. Adding 2 makes it numeric (7),
				// and integer division by 3 gives quarter 2. December gives 14 / 3 = 4.
				case Zenrilin.Specification.CriterionFunction.Quarter: return "cast((strftime('%m', " + fieldAlias + ") + 2) / 3 as integer)";
				default: throw new ApplicationException("unknown function: " + function.ToString());
			}
		}
	
		public override string GetParameterSql(string parameterName)
		{
			return "@" + parameterName;
		}
	
		public override string GetBooleanParameterSql(string parameterName)
		{
			return GetParameterSql(parameterName);
		}
	
		public override char ParameterPrefix => '@';
	
		public override List<ParameterToken> GetParameterTokens(string sql)
		{
			return Sqlite_SqlTokenizer.GetParameterTokens(sql);
		}
	
		public override bool IsReadOnlySelect(string sql, out string reason)
		{
			return Sqlite_SqlTokenizer.IsReadOnlySelect(sql, out reason);
		}
	
		public string GetRelativeDateSql(int offset)
		{
			// For example, -7 gives date('now', '-7 days'), and 3 gives '3 days', which SQLite
			// also accepts.
			return "date('now', '" + offset.ToString() + " days')";
		}
	
		public string GetBooleanClauseSql(string operand, bool flag)
		{
			if (flag)
				return operand;
			else
				return "not " + operand;
		}
	
		public override string GetAutoIncrementSpecification(ref bool primaryKeySpecified)
		{
			// The returned text already declares the primary key inline, so the flag is set to
			// true for the caller.
			primaryKeySpecified = true;
			return "integer primary key autoincrement";
		}
	
		protected override async Task<string> CompleteInsertCommand(DbCommand command, string identityColumn)
		{
			// Exactly one affected row is required. Zero or several rows throw before any id is
			// read.
			if (await command.ExecuteNonQueryAsync() != 1) throw new ApplicationException("Failed to insert record.");
			if (string.IsNullOrEmpty(identityColumn)) return string.Empty;
	
			// last_insert_rowid is per connection, so this is correct only if the insert command
			// ran on m_connection.
			object lastId = await ExecuteScalarQuery(m_connection, @"SELECT last_insert_rowid()");
			if (lastId != null) return lastId.ToString();
	
			return string.Empty;
		}
	
		protected override string GetDropForeignKeyConstraintSql(string schema, string table, string constraint)
		{
			throw new NotSupportedException("SQLite does not support dropping foreign key constraints directly. Consider recreating the table without the constraint.");
		}
	
		public override Task AddRelationship(string schema, string table, string column, string foreignSchema, string foreignTable, string foreignColumn)
		{
			throw new NotSupportedException("SQLite does not support adding foreign key constraints to an existing table. Consider recreating the table with the constraint.");
		}
	
		public override async Task<List<Zenrilin.DataProviders.SchemaObject>> GetTables()
		{
			return await GetSchemaObjects(tables_sql, SchemaObjectType.Table).ConfigureAwait(false);
		}
	
		public override async Task<List<Zenrilin.DataProviders.SchemaObject>> GetViews()
		{
			return await GetSchemaObjects(views_sql, SchemaObjectType.View).ConfigureAwait(false);
		}
	
		public override async Task<List<Zenrilin.Specification.ForeignKey>> GetForeignKeys()
		{
			return await GetForeignKeys(links_sql).ConfigureAwait(false);
		}
	
		public Task<List<string>> GetDatabaseNames()
		{
			// Always the single name 'main', matching the fixed schema in the metadata queries.
			return Task.FromResult(new List<string> { "main" });
		}
	
		public async Task TestConnectionString()
		{
			// A trivial select forces MakeConnection and one round trip. Any open or query failure
			// surfaces as an exception, and the result is discarded.
			await ExecuteStringCollectionQuery("select 'a'").ConfigureAwait(false);
		}
	
		private async Task<List<string>> ExecuteStringCollectionQuery(string query)
		{
			MakeConnection();
			return await ExecuteStringCollectionQuery(m_connection, query).ConfigureAwait(false);
		}
	
		private string GetAllColumnsSql()
		{
			return all_columns_sql;
		}
	
		private string GetColumnsSql(string table)
		{
			return string.Format(columns_sql, EscapeIdentifier(table));
		}
	
		protected override string GetAllPrimaryKeysSql()
		{
			return all_primarykeys_sql;
		}
	
		protected override string GetPrimaryKeysSql()
		{
			return primarykeys_sql;
		}
	
		/// <summary>
		/// The schema argument is ignored. Columns come back in primary-key position order, and a
		/// table without a key gives an empty list.
		/// </summary>
		public override async Task<List<string>> GetTablePrimaryKeyColumns(string schema, string table)
		{
			MakeConnection();
			using (DbCommand command = m_connection.CreateCommand())
			{
				command.CommandText = string.Format(GetPrimaryKeysSql(), EscapeIdentifier(table));
				using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
				{
					List<string> primaryKeyColumns = new List<string>();
					while (reader.Read())
					{
						string columnName = reader.GetString(0);
						primaryKeyColumns.Add(columnName);
					}
					await reader.CloseAsync().ConfigureAwait(false);
					return primaryKeyColumns;
				}
			}
		}
	
		protected override string GetAllUniqueConstraintsSql()
		{
			return all_unique_constraints_sql;
		}
	
		protected override async Task<Dictionary<string, List<Zenrilin.Specification.Column>>> GetAllTableColumns()
		{
			MakeConnection();
			using (DbCommand command = m_connection.CreateCommand())
			{
				command.CommandText = GetAllColumnsSql();
				using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
				{
					Dictionary<string, List<Zenrilin.Specification.Column>> tableColumns = new Dictionary<string, List<Zenrilin.Specification.Column>>();
					while (reader.Read())
					{
						string columnName = reader.GetString(0);
						string dataType = reader.GetString(1);
						// notnull is 1 for NOT NULL columns, so 0 means nullable.
						bool isNullable = reader.GetInt32(2) == 0;
						long maxLength = -1;
						int precision = -1;
						int scale = -1;
						// Only an INTEGER primary key counts as identity, because that type makes
						// the column an alias for the rowid. A composite key marks each of its
						// INTEGER columns.
						bool isIdentity = reader.GetInt32(3) > 0 && reader.GetString(1).Equals("INTEGER", StringComparison.OrdinalIgnoreCase);
	
						// Get the table this column belongs to
						string tableName = reader.GetString(4);
						// Keys take the form main.<table>, which matches the fixed schema in the
						// other queries.
						string tableKey = "main" + "." + tableName;
	
						Zenrilin.Specification.DataType zenrilinDataType = MapDataType(dataType);
	
						// Rows arrive grouped by table, so the first row of each table creates its
						// list.
						if (!tableColumns.ContainsKey(tableKey))
						{
							tableColumns[tableKey] = new List<Zenrilin.Specification.Column>();
						}
	
						tableColumns[tableKey].Add(new Zenrilin.Specification.Column(columnName, zenrilinDataType, dataType, isNullable, maxLength, precision, scale, isIdentity));
					}
					await reader.CloseAsync().ConfigureAwait(false);
					return tableColumns;
				}
			}
		}
	
		public virtual async Task<List<Zenrilin.Specification.Column>> GetTableColumns(string schema, string table)
		{
			MakeConnection();
			using (DbCommand command = m_connection.CreateCommand())
			{
				command.CommandText = GetColumnsSql(table);
				using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
				{
					List<Zenrilin.Specification.Column> columns = new List<Zenrilin.Specification.Column>();
					while (reader.Read())
					{
						string columnName = reader.GetString(0);
						string dataType = reader.GetString(1);
						bool isNullable = reader.GetInt32(2) == 0;
						long maxLength = -1;
						int precision = -1;
						int scale = -1;
						bool isPrimaryKey = reader.GetInt32(3) > 0;
						bool isAutoincrement = false;
						// Unlike GetAllTableColumns, an INTEGER key column is marked only if the
						// table's DDL contains AUTOINCREMENT. This costs one extra DDL query per
						// such column while the outer reader is still open.
						if (isPrimaryKey && dataType.Equals("INTEGER", StringComparison.OrdinalIgnoreCase))
						{
							isAutoincrement = await IsPrimaryKeyAutoincrementing(schema, table);
						}
	
						Zenrilin.Specification.DataType zenrilinDataType = MapDataType(dataType);
						columns.Add(new Zenrilin.Specification.Column(columnName, zenrilinDataType, dataType, isNullable, maxLength, precision, scale, isAutoincrement));
					}
					await reader.CloseAsync().ConfigureAwait(false);
					return columns;
				}
			}
		}
	
		private async Task<bool> IsPrimaryKeyAutoincrementing(string schema, string table)
		{
			string ddl = await GetTableDDL(schema, table);
			// A table with no stored DDL row is treated as not autoincrementing.
			if (string.IsNullOrEmpty(ddl)) return false;
	
			var lexer = new Sqlite_SqlTokenizer(ddl);
			return lexer.DetectAutoIncrement();
		}
	
		private async Task<string> GetTableDDL(string schema, string table)
		{
			MakeConnection();
			using (DbCommand command = m_connection.CreateCommand())
			{
				command.CommandText = table_ddl_sql;
				command.Parameters.Add(CreateParameter("@name", table));
				using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
				{
					// Table names in sqlite_master are unique, so only the first row is read. No
					// row returns null.
					if (await reader.ReadAsync())
					{
						return reader.GetString(0);
					}
					return null;
				}
			}
		}
	
		private Zenrilin.Specification.DataType MapDataType(string dataTypeStr)
		{
			// Follows SQLite's type-affinity substring rules, and the order of checks decides
			// overlaps. For example, BIGINT gives Integer, VARCHAR(20) gives Text, DECIMAL(10,2)
			// gives Real, and NUMERIC reaches the last check and also gives Real.
			string dt = dataTypeStr.ToUpper();
			if (dt.Contains("INT")) return Zenrilin.Specification.DataType.Integer;
			if (dt.Contains("CHAR") || dt.Contains("CLOB") || dt.Contains("TEXT")) return Zenrilin.Specification.DataType.Text;
			if (dt.Contains("BLOB")) return Zenrilin.Specification.DataType.Unknown;
			if (dt.Contains("REAL") || dt.Contains("FLOA") || dt.Contains("DOUB") || dt.Contains("DEC")) return Zenrilin.Specification.DataType.Real;
			// DATETIME and DATE must match exactly, so TIMESTAMP or DATE(8) fall through to
			// Unknown.
			if (dt == "DATETIME") return Zenrilin.Specification.DataType.DateTime;
			if (dt == "DATE") return Zenrilin.Specification.DataType.Date;
			if (dt.Contains("BOOL")) return Zenrilin.Specification.DataType.Bool;
			if (dt.Contains("NUM")) return Zenrilin.Specification.DataType.Real;
	
			return Zenrilin.Specification.DataType.Unknown; // Fallback
		}
	
		/// <summary>
		/// Length, precision and scale are ignored, because each type maps to one SQLite type name.
		/// Unknown, and any value not listed, becomes TEXT.
		/// </summary>
		protected override string ReverseMapDataType(Zenrilin.Specification.DataType dataType, long maxLength, int precision, int scale)
		{
			switch (dataType)
			{
				case Zenrilin.Specification.DataType.Bool: return "BOOLEAN";
				case Zenrilin.Specification.DataType.Date: return "DATE";
				case Zenrilin.Specification.DataType.DateTime: return "DATETIME";
				case Zenrilin.Specification.DataType.Integer: return "INTEGER";
				case Zenrilin.Specification.DataType.Real: return "REAL";
				case Zenrilin.Specification.DataType.Text: return "TEXT";
				default: // Binary
					return "TEXT";
			}
		}
	
		public string GetRdbmsName()
		{
			return "SQLite";
		}
	
		protected override string GetRdbmsVersionSql()
		{
			// Returns the SQLite library version string, such as 3.x.y.
			return "select sqlite_version()";
		}
	}
}
