/*
 * Implements the PostgreSQL data provider: it holds the SQL text for catalog queries, builds
 * PostgreSQL-specific SQL fragments and parameters, and reads table, column and enum metadata into
 * the shared Column and DataType model. A single connection is opened lazily by MakeConnection and
 * cached in m_connection, and nearly every query method calls it first. Column readers call
 * InitEnums before MapDataType so that user-defined enum types can be recognised. Row-level
 * security works by opening a transaction and writing the user's email into a transaction-local
 * setting before other commands run in that transaction.
 */
using Npgsql;
using NpgsqlTypes;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Threading.Tasks;
using Zenrilin.Specification;

namespace Zenrilin.DataProviders
{
	/// <summary>
	/// PostgreSQL specialisation of DataProvider; the base class owns m_connection and
	/// m_credentials and calls the protected overrides below to get SQL text and finish commands.
	/// </summary>
	public class PostgresProvider : DataProvider, IDataProvider
	{
		/// <summary>
		/// Written only through the ConnectionString setter and read by MakeConnection, so it must
		/// be set before the first query.
		/// </summary>
		private string m_connectionString;
		/// <summary>
		/// Lazily built cache mapping each enum type name to its labels in the server's sort order;
		/// it stays null until InitEnums runs.
		/// </summary>
		private Dictionary<string, List<string>> m_enums;

		/// <summary>
		/// Lists ordinary tables, skipping the system schemas and sorting by schema and then name.
		/// </summary>
		public const string tables_sql =
@"select table_schema, table_name
from information_schema.tables
where table_type = 'BASE TABLE' and table_schema not in ('pg_catalog', 'information_schema')
order by table_schema, table_name";

		public const string views_sql =
@"select table_schema, table_name
from information_schema.tables
where table_type = 'VIEW' and table_schema not in ('pg_catalog', 'information_schema')
order by table_schema, table_name";


		/// <summary>
		/// Same columns as columns_sql plus schema and table name, so one pass can cover every
		/// table; rows come grouped per table and in column order.
		/// </summary>
		public const string all_columns_sql =
@"select column_name, data_type, is_nullable, character_maximum_length, numeric_precision, numeric_scale, is_identity, udt_name, table_schema, table_name
from information_schema.columns
order by table_schema, table_name, ordinal_position";

		/// <summary>
		/// Per-table column query, bound through parameters named owner and tablename.
		/// </summary>
		public const string columns_sql =
@"select column_name, data_type, is_nullable, character_maximum_length, numeric_precision, numeric_scale, is_identity, udt_name
from information_schema.columns
where table_schema = @owner and table_name = @tablename
order by ordinal_position";

		public const string primary_keys_sql_OLD_ =
@"select ccu.column_name
from information_schema.table_constraints tc
join information_schema.constraint_column_usage as ccu using (constraint_schema, constraint_name)
where tc.constraint_type = 'PRIMARY KEY' and ccu.table_schema = @schema and ccu.table_name = @tablename
order by ccu.column_name";


		/// <summary>
		/// Primary key columns for all tables, ordered by their position inside the key so
		/// composite keys keep their declared order.
		/// </summary>
		public const string all_primary_keys_sql =
@"select kcu.column_name, tc.table_schema, tc.table_name
from information_schema.table_constraints as tc
join information_schema.key_column_usage as kcu
 on tc.constraint_name = kcu.constraint_name
 and tc.table_schema = kcu.table_schema
where tc.constraint_type = 'PRIMARY KEY'
order by tc.table_schema, tc.table_name, kcu.ordinal_position";


		public const string primary_keys_sql =
@"select kcu.column_name
from information_schema.table_constraints as tc
join information_schema.key_column_usage as kcu
 on tc.constraint_name = kcu.constraint_name
 and tc.table_schema = kcu.table_schema
where tc.table_schema = @schema
and tc.table_name = @tablename
and tc.constraint_type = 'PRIMARY KEY'
order by kcu.ordinal_position";


		/// <summary>
		/// Pairs each foreign key column with the referenced column by matching
		/// position_in_unique_constraint to the referenced key's ordinal_position, so the columns
		/// of a two-column key line up one to one instead of producing a cross product.
		/// </summary>
		public const string links_sql =
@"select
    kcu1.constraint_name as fk_constraint_name,
    kcu1.table_schema as fk_table_schema,
    kcu1.table_name as fk_table_name,
    kcu1.column_name as fk_column_name,
    kcu2.table_schema as referenced_table_schema,
    kcu2.table_name as referenced_table_name,
    kcu2.column_name as referenced_column_name
from information_schema.referential_constraints as rc
inner join information_schema.key_column_usage as kcu1
    on kcu1.constraint_catalog = rc.constraint_catalog
    and kcu1.constraint_schema = rc.constraint_schema
    and kcu1.constraint_name = rc.constraint_name
inner join information_schema.key_column_usage as kcu2
    on kcu2.constraint_catalog = rc.unique_constraint_catalog
    and kcu2.constraint_schema = rc.unique_constraint_schema
    and kcu2.constraint_name = rc.unique_constraint_name
    and kcu2.ordinal_position = kcu1.position_in_unique_constraint
order by kcu1.table_schema, kcu1.table_name, kcu1.constraint_name, kcu1.ordinal_position";


		/// <summary>
		/// Only enum types in current_schema() are returned, so an enum defined in another schema
		/// is absent from m_enums and its columns map to Unknown.
		/// </summary>
		public const string enum_sql =
@"SELECT
    t.typname,
    e.enumlabel
FROM pg_type t
JOIN pg_enum e ON t.oid = e.enumtypid
JOIN pg_namespace n ON t.typnamespace = n.oid
WHERE n.nspname = current_schema()
ORDER BY t.typname, e.enumsortorder";

		/// <summary>
		/// Returns primary keys as well as unique constraints, one row per column, so a composite
		/// constraint appears as several rows that share a constraint_name.
		/// </summary>
		public const string all_unique_constraints_sql =
@"SELECT 
    tc.table_schema,
    tc.table_name,
    kcu.column_name,
    tc.constraint_name
FROM information_schema.table_constraints tc
JOIN information_schema.key_column_usage kcu 
    ON tc.constraint_name = kcu.constraint_name
    AND tc.table_schema = kcu.table_schema
WHERE tc.constraint_type IN ('UNIQUE', 'PRIMARY KEY')
    AND tc.table_schema NOT IN ('pg_catalog', 'information_schema')
order by tc.table_schema, tc.table_name, tc.constraint_name, kcu.ordinal_position";

		/// <summary>
		/// Unique indexes on one table, leaving out invalid, partial (indpred) and expression
		/// (indexprs) indexes; unnest with ordinality yields each key column with its position, and
		/// ord &lt;= indnkeyatts drops INCLUDE columns.
		/// </summary>
		public const string all_unique_indexes_sql =
@"select
    idx.relname as index_name,
    a.attname as column_name,
    k.ord as ordinal_position
from pg_index i
join pg_class t on t.oid = i.indrelid
join pg_namespace n on n.oid = t.relnamespace
join pg_class idx on idx.oid = i.indexrelid
join lateral unnest(i.indkey::int2[]) with ordinality as k(attnum, ord) on true
join pg_attribute a on a.attrelid = t.oid and a.attnum = k.attnum
where n.nspname = @schema
  and t.relname = @tablename
  and i.indisunique
  and i.indisvalid
  and i.indpred is null
  and i.indexprs is null
  and k.ord <= i.indnkeyatts
order by idx.relname, k.ord";




		public string ConnectionString
		{
			set { m_connectionString = value; }
		}

		/// <summary>
		/// Joins SQL expressions with the PostgreSQL concatenation operator, e.g. ("a", "b", "c")
		/// gives "a || b || c"; an empty array gives "".
		/// </summary>
		public string Concat(params string[] items)
		{
			var builder = new System.Text.StringBuilder();
			for (int i = 0; i < items.Length; i++)
			{
				if (i != 0)
					builder.Append(" || ");
				builder.Append(items[i]);
			}
			return builder.ToString();
		}

		// Convert value to a culture-agnostic invariant string representation
		private static string ToInvariantString(object value)
		{
			// DateTime.MaxValue becomes PostgreSQL's "infinity"; other dates get six fractional
			// digits and a K suffix, which is "Z" for UTC, an offset for Local and nothing for
			// Unspecified.
			return value switch
			{
				DateTime dateTimeValue when dateTimeValue == DateTime.MaxValue => "infinity",
				DateTime dateTimeValue => dateTimeValue.ToString("yyyy-MM-dd HH:mm:ss.ffffffK", CultureInfo.InvariantCulture),
				_ => Convert.ToString(value, CultureInfo.InvariantCulture),
			};
		}

		/// <summary>
		/// Expects a param name (same as the column name) and the value.
		/// </summary>
		public override DbParameter CreateParameter(string name, object value)
		{
			// Type Unknown sends the value as text and lets the server infer the column type,
			// which is why every non-null value is turned into an invariant string first; an empty
			// string is kept as "", unlike CreateQueryParameter.
			return new NpgsqlParameter(name, NpgsqlDbType.Unknown)
			{
				Value = (value != null) && (value != DBNull.Value) ? ToInvariantString(value) : DBNull.Value
			};
		}

		/// <summary>
		/// Used for query parameters - treat empty strings as DBNull
		/// </summary>
		public override DbParameter CreateQueryParameter(string name, object value)
		{
			// The name is used exactly as given, while CreateTypedParameter adds the "@" prefix
			// through GetParameterSql.
			var p = new NpgsqlParameter(name, NpgsqlDbType.Unknown);

			if (value == null)
				p.Value = DBNull.Value;
			else if (value is string { Length: 0 })
				p.Value = DBNull.Value;
			else
				p.Value = ToInvariantString(value);

			return p;
		}

		/// <summary>
		/// Creates a typed parameter for NULL values to avoid "42P18" indeterminate type errors
		/// </summary>
		public override DbParameter CreateTypedParameter(string name, DataType dataType)
		{
			// Enum has no fixed Npgsql type because each enum is its own server type, so it falls
			// back to Unknown like the unmapped kinds.
			var npgsqlDbType = dataType switch
			{
				DataType.Bool => NpgsqlDbType.Boolean,
				DataType.Date => NpgsqlDbType.Date,
				DataType.DateTime => NpgsqlDbType.Timestamp,
				DataType.DateTimeTZ => NpgsqlDbType.TimestampTz,
				DataType.Integer => NpgsqlDbType.Integer,
				DataType.Real => NpgsqlDbType.Numeric,
				DataType.Text => NpgsqlDbType.Text,
				DataType.Uuid => NpgsqlDbType.Uuid,
				DataType.Json => NpgsqlDbType.Jsonb,
				DataType.Enum => NpgsqlDbType.Unknown,
				DataType.Unknown => NpgsqlDbType.Unknown,
				_ => NpgsqlDbType.Unknown
			};
			return new NpgsqlParameter(GetParameterSql(name), npgsqlDbType);
		}

		public override object ConvertDateValue(object value, DataType dataType, Column tableColumn)
		{
			// Strings are parsed with RoundtripKind so a trailing "Z" or offset sets the DateTime
			// kind; null stays null, and blank strings and other types go through
			// Convert.ToDateTime.
			return value switch
			{
				DateTime d => d,
				string s when !string.IsNullOrWhiteSpace(s) => DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
				_ => value == null ? null : Convert.ToDateTime(value, CultureInfo.InvariantCulture)
			};
		}

		public string DateLiteral(DateTime date)
		{
			// Gives a quoted date-only literal with no time part, independent of the current
			// culture.
			return string.Format("'{0}'", date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
		}

		public override string EscapeIdentifier(string identifier)
		{
			// Never quote "public" - PostgreSQL needs unquoted lowercase for default schema
			if (identifier == "public")
				return identifier;
			// Embedded double quotes are doubled, e.g. my"col becomes "my""col".
			return '"' + identifier.Replace("\"", "\"\"") + '"';
		}

		public override string GetAutoIncrementSpecification(ref bool primaryKeySpecified)
		{
			// The ref flag is left unchanged; the identity clause is all that gets returned.
			return "int generated always as identity";
		}

		protected override string GetReturnIdentityClause(string identityColumn)
		{
			// Postgres uses "RETURNING <column>" to return the identity value.
			var builder = new System.Text.StringBuilder();
			// When there is no identity column the result is "", so the insert statement has no
			// RETURNING clause.
			if (!String.IsNullOrEmpty(identityColumn))
			{
				builder.Append(" returning ");
				SqlUtils.SafeAppend(builder, identityColumn, this);
			}
			return builder.ToString();
		}

		/// <summary>
		/// Works together with GetReturnIdentityClause: with no identity column exactly one row
		/// must be affected, otherwise ApplicationException is thrown; with one, the RETURNING
		/// value is read as a scalar and returned as a string.
		/// </summary>
		protected override async Task<string> CompleteInsertCommand(DbCommand command, string identityColumn)
		{
			if ((identityColumn == null) || (identityColumn == String.Empty))
			{
				int result = await command.ExecuteNonQueryAsync();
				if (result != 1)
					throw new System.ApplicationException("Failed to insert record.");
				return string.Empty;
			}
			else
			{
				object id = await command.ExecuteScalarAsync();
				// A null scalar becomes "", the same result the branch without an identity column
				// gives.
				return id?.ToString() ?? string.Empty;
			}
		}

		public string GetBooleanClauseSql(string operand, bool flag)
		{
			return operand + " = " + (flag ? "true" : "false");
		}

		private async Task<List<string>> ExecuteStringCollectionQuery(string query)
		{
			// The helper runs on the cached connection, so it must exist before the call.
			MakeConnection();
			return await DataProvider.ExecuteStringCollectionQuery(m_connection, query)
				.ConfigureAwait(false);
		}

		public async Task<List<string>> GetDatabaseNames()
		{
			// Show everything except templates and the "postgres" db.
			string query = @"SELECT datname FROM pg_database WHERE datistemplate = false and datname <> 'postgres'";
			return await ExecuteStringCollectionQuery(query)
				.ConfigureAwait(false);
		}

		public async Task TestConnectionString()
		{
			// A trivial query that succeeds only if the connection opens and the server answers;
			// any failure surfaces as an exception.
			await ExecuteStringCollectionQuery("select 'a'").ConfigureAwait(false);
		}

		public async override Task<List<ForeignKey>> GetForeignKeys()
		{
			return await GetForeignKeys(links_sql).ConfigureAwait(false);
		}

		protected override string GetRowLimitPostfixSql(int maxRows)
		{
			// PostgreSQL puts the limit after the query, e.g. 50 gives "limit 50".
			return $"limit {maxRows}";
		}

		/// <summary>
		/// Wraps a column expression; Month, Quarter and Year use extract, which returns a number,
		/// while Date keeps a date value.
		/// </summary>
		public string GetFunctionSql(CriterionFunction function, string fieldAlias)
		{
			switch (function)
			{
				case CriterionFunction.None:
					return fieldAlias;

				case CriterionFunction.Date:
					return "date(" + fieldAlias + ")";

				case CriterionFunction.Month:
					return "extract(month from " + fieldAlias + ")";

				case CriterionFunction.Quarter:
					return "extract(quarter from " + fieldAlias + ")";

				case CriterionFunction.Year:
					return "extract(year from " + fieldAlias + ")";

				default:
					throw new System.ApplicationException("unknown function: " + function.ToString());
			}
		}

		public override string GetParameterSql(string parameterName)
		{
			return "@" + parameterName;
		}

		public override char ParameterPrefix => '@';

		#region Generic Token-Based Parsing Methods

		/// <summary>
		/// Gets the list of parameter tokens with their positions in SQL.
		/// PostgreSQL uses @ParamName format.
		/// </summary>
		public override List<ParameterToken> GetParameterTokens(string sql)
		{
			return Postgres_SqlTokenizer.GetParameterTokens(sql);
		}

		/// <summary>
		/// Checks if SQL is a read-only SELECT statement using Postgres-aware tokenization.
		/// </summary>
		public override bool IsReadOnlySelect(string sql, out string reason)
		{
			return Postgres_SqlTokenizer.IsReadOnlySelect(sql, out reason);
		}

		#endregion

		public string GetRelativeDateSql(int offset)
		{
			// A day offset relative to today's date, e.g. -7 gives "(date(now()) + interval '-7
			// day')".
			return $"(date(now()) + interval '{offset} day')";
		}

		/// <summary>
		/// Overriding for better performance.
		/// </summary>
		public async override Task<List<SchemaObject>> GetTables()
		{
			// The connection is opened before GetSchemaObjects, which is expected to use
			// m_connection.
			MakeConnection();
			return await GetSchemaObjects(tables_sql, SchemaObjectType.Table)
				.ConfigureAwait(false);
		}

		/// <summary>
		/// Overriding for better performance.
		/// </summary>
		public async override Task<List<SchemaObject>> GetViews()
		{
			MakeConnection();
			return await GetSchemaObjects(views_sql, SchemaObjectType.View)
				.ConfigureAwait(false);
		}

		private string GetAllColumnsSql()
		{
			return all_columns_sql;
		}

		private string GetColumnsSql()
		{
			return columns_sql;
		}

		protected override string GetAllPrimaryKeysSql()
		{
			return all_primary_keys_sql;
		}

		protected override string GetPrimaryKeysSql()
		{
			return primary_keys_sql;
		}

		protected override string GetAllUniqueConstraintsSql()
		{
			return all_unique_constraints_sql;
		}

		/// <summary>
		/// Example: table sales.orders, column note gives alter table "sales"."orders" alter column
		/// "note" type text, while the schema public would stay unquoted.
		/// </summary>
		protected override String GetResizeColumnSql(SchemaObject table, String columnName, int newLength)
		{
			// PostgreSQL converts VARCHAR to TEXT (unlimited length)
			var builder = new System.Text.StringBuilder();
			builder.Append("alter table ");
			builder.Append(EscapeIdentifier(table.Schema));
			builder.Append('.');
			builder.Append(EscapeIdentifier(table.ObjectName));
			builder.Append(" alter column ");
			builder.Append(EscapeIdentifier(columnName));
			builder.Append(" type text");
			return builder.ToString();
		}

		protected override void MakeConnection()
		{
			// Only need to make connection once.
			if (m_connection != null)
				return;

			// The connection string is parsed so the credentials and settings below can override
			// its fields.
			var builder = new NpgsqlConnectionStringBuilder(m_connectionString);
			if (m_credentials != null)
			{
				builder.Username = m_credentials.UserName;
				builder.Password = m_credentials.Password;
			}

			// These settings override whatever the connection string says, save a stricter TLS
			// mode, which is kept. Prefer tries TLS and falls back to an unencrypted connection.
			// IncludeErrorDetail puts server error details into exceptions.
			if (builder.SslMode < SslMode.Prefer)
				builder.SslMode = SslMode.Prefer;
			builder.IncludeErrorDetail = true;

			// The connection is built through a data source so that unmapped types can be enabled
			// before any query runs.
			var dataSourceBuilder = new NpgsqlDataSourceBuilder(builder.ConnectionString);

			// This enables the loading of "unspecified/undefined types like
			// inet & interval, which Npgsql doesn't include by default for security reasons." per https://www.npgsql.org/doc/types/unmapped.html
			dataSourceBuilder.EnableUnmappedTypes();

			var dataSource = dataSourceBuilder.Build();
			var connection = dataSource.CreateConnection();
			connection.ConnectionString = builder.ConnectionString;
			connection.Open();
			m_connection = connection;

			_ = m_connection.ServerVersion;
		}

		/// <summary>
		/// Builds a map keyed "schema.table", e.g. "public.orders", with each list in column order
		/// because all_columns_sql sorts by ordinal_position.
		/// </summary>
		protected override async Task<Dictionary<string, List<Column>>> GetAllTableColumns()
		{
			MakeConnection();
			// Must finish before MapDataType runs, since the USER-DEFINED case looks up m_enums.
			await InitEnums();

			using var command = m_connection.CreateCommand();
			command.CommandText = GetAllColumnsSql();
			using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
			var tableColumns = new Dictionary<string, List<Column>>();

			while (reader.Read())
			{
				string columnName = reader.GetString(0);
				string dataTypeStr = reader.GetString(1);
				bool nullable = reader.GetString(2) == "YES";
				// NULL length, precision or scale is stored as -1, e.g. an integer column has no
				// character length and gets -1.
				long maxLength = reader.IsDBNull(3) ? -1 : reader.GetInt64(3);
				int precision = reader.IsDBNull(4) ? -1 : reader.GetByte(4);
				int scale = reader.IsDBNull(5) ? -1 : reader.GetByte(5);
				bool identity = reader.GetString(6) == "YES";
				string udt_name = reader.GetString(7);
				string schemaName = reader.GetString(8);
				string tableName = reader.GetString(9);

				string key = schemaName + "." + tableName;

				DataType dataType = MapDataType(dataTypeStr, udt_name);
				// The first row of a table creates its list; later rows of the same table append
				// to it.
				if (!tableColumns.ContainsKey(key))
				{
					tableColumns[key] = new List<Column>();
				}

				tableColumns[key].Add(new Column(columnName, dataType, dataTypeStr, nullable, maxLength, precision, scale, identity));
			}

			await reader.CloseAsync().ConfigureAwait(false);
			return tableColumns;
		}

		/// <summary>
		/// Same mapping as GetAllTableColumns but for one table, using the owner and tablename
		/// parameters of columns_sql.
		/// </summary>
		public virtual async Task<List<Column>> GetTableColumns(string schema, string table)
		{
			MakeConnection();
			await InitEnums();

			using var command = m_connection.CreateCommand();
			command.CommandText = GetColumnsSql();
			command.Parameters.Add(CreateParameter("owner", schema));
			command.Parameters.Add(CreateParameter("tablename", table));
			using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
			var columns = new List<Column>();

			while (reader.Read())
			{
				string columnName = reader.GetString(0);
				string dataTypeStr = reader.GetString(1);
				bool nullable = reader.GetString(2) == "YES";
				long maxLength = reader.IsDBNull(3) ? -1 : reader.GetInt64(3);
				int precision = reader.IsDBNull(4) ? -1 : reader.GetByte(4);
				int scale = reader.IsDBNull(5) ? -1 : reader.GetByte(5);

				bool identity = (reader.GetString(6) == "YES");
				string udt_name = reader.GetString(7);


				DataType dataType = MapDataType(dataTypeStr, udt_name);
				columns.Add(new Column(columnName, dataType, dataTypeStr, nullable, maxLength, precision, scale, identity));
			}
			await reader.CloseAsync().ConfigureAwait(false);
			return columns;
		}

		private async Task InitEnums()
		{
			// The dictionary is assigned before the query runs, so later calls return at once
			// whatever the query left in it.
			if (m_enums != null)
				return;  // Already initialized

			m_enums = new Dictionary<string, List<string>>();
			MakeConnection();

			using var command = m_connection.CreateCommand();
			command.CommandText = enum_sql;
			using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);

			while (reader.Read())
			{
				string typeName = reader.GetString(0);
				string enumValue = reader.GetString(1);

				// Rows arrive sorted by type name and then enumsortorder, so the labels for each
				// type are collected in their declared order.
				if (!m_enums.TryGetValue(typeName, out var values))
				{
					values = new List<string>();
					m_enums[typeName] = values;
				}

				values.Add(enumValue);
			}

			await reader.CloseAsync().ConfigureAwait(false);
		}

		private DataType MapDataType(string dataTypeStr, string udtName)
		{
			// Matches information_schema data_type strings; user-defined types all report
			// "USER-DEFINED" and are told apart by udt_name, e.g. udt_name "citext" gives Text,
			// and an enum type named "mood" gives Enum only if InitEnums recorded it.
			return dataTypeStr switch
			{
				"bool" or "boolean" => DataType.Bool,
				"date" => DataType.Date,
				"timestamp" or "timestamp without time zone" => DataType.DateTime,
				"timestamptz" or "timestamp with time zone" => DataType.DateTimeTZ,
				"time with time zone" or "time without time zone" => DataType.Unknown,
				"int" or "integer" or "smallint" or "bigint" or "serial" or "bigserial" or "smallserial" or "int4" => DataType.Integer,
				"decimal" or "numeric" or "real" or "double" or "double precision" or "float4" or "float8" or "money" => DataType.Real,
				"char" or "varchar" or "character" or "character varying" or "text" => DataType.Text,

				// citext & enum
				"USER-DEFINED" => udtName == "citext" ? DataType.Text : m_enums.ContainsKey(udtName) ? DataType.Enum : DataType.Unknown,

				"uuid" => DataType.Uuid,
				"jsonb" => DataType.Json,

				_ => DataType.Unknown
			};
		}

		/// <summary>
		/// Real keeps the given precision and scale, e.g. 10 and 2 give "decimal(10, 2)"; Enum and
		/// Unknown become text.
		/// </summary>
		protected override string ReverseMapDataType(DataType dataType, long maxLength, int precision, int scale)
		{
			// PostgreSQL native type mapping (not emulation of SQL Server)
			return dataType switch
			{
				DataType.Bool => "boolean",
				DataType.Date => "date",
				DataType.DateTime => "timestamp",
				DataType.DateTimeTZ => "timestamptz",
				DataType.Uuid => "uuid",
				DataType.Integer => "int",
				DataType.Real => $"decimal({precision}, {scale})",
				DataType.Json => "jsonb",
				_ => "text",
			};
		}

		/// <summary>
		/// Begins a transaction and sets the current user's email for row-level security.
		/// Returns null when RLS is disabled or no email is given.
		/// </summary>
		public override async Task<DbTransaction> CreateRlsTransaction(string userEmail, bool rlsEnabled)
		{
			// Null is returned instead of a transaction, so callers have to handle running without
			// one.
			if (!rlsEnabled || string.IsNullOrEmpty(userEmail))
			{
				return null;
			}

			MakeConnection();
			// The caller owns the returned transaction and has to commit or roll it back.
			var transaction = await m_connection.BeginTransactionAsync();

			// Set RLS user context
			await SetRlsUser(transaction as NpgsqlTransaction, userEmail);

			return transaction;
		}

		public override async Task SetRlsUser(DbTransaction transaction, string userEmail)
		{
			if (string.IsNullOrEmpty(userEmail))
			{
				return;
			}

			// With set_config's third argument true the value is local to the transaction and
			// vanishes at commit or rollback, which is why it is written inside the transaction
			// used for the queries.
			const string sql = "SELECT set_config('app.current_user_email', @email, true)";
			await using var command = new NpgsqlCommand(sql, m_connection as NpgsqlConnection, transaction as NpgsqlTransaction);
			command.Parameters.AddWithValue("email", userEmail);
			await command.ExecuteNonQueryAsync();
		}

		/// <summary>
		/// Clears the PostgreSQL connection pool
		/// </summary>
		public void ClearConnectionPool()
		{
			// Called first so that m_connection exists to identify the pool.
			MakeConnection();
			NpgsqlConnection.ClearPool(m_connection as NpgsqlConnection);
		}

		public string GetRdbmsName()
		{
			return "PostgreSQL";
		}

		protected override string GetRdbmsVersionSql()
		{
			return "SELECT version()";
		}

	}
}
