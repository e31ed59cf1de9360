/*
 * Supplies the MySQL side of a generic data provider: it opens a MySqlConnector connection on
 * demand, builds MySQL-dialect SQL fragments and DDL, and reads schema metadata from
 * information_schema. The schema readers first call MakeConnection, which reuses m_connection once
 * it is set. They then run one of the constant queries and turn each row into a Column, passing
 * the MySQL type names through MapDataType. ReverseMapDataType goes the other way, from DataType
 * to a column type for generated DDL. ConnectionString must be set before the first query, because
 * MakeConnection reads it only while no connection exists.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Threading.Tasks;
using MySqlConnector;
using System.Data.Common;
using Zenrilin.Specification;
using System.Globalization;
using ForeignKey = Zenrilin.Specification.ForeignKey;


namespace Zenrilin.DataProviders
{
	/// <summary>
	/// A flexible data logic layer for the MySQL Database.
	/// </summary>
	public class MySqlProvider : DataProvider, IDataProvider
	{

		/// <summary>
		/// Read only by MakeConnection and only while m_connection is null, so setting it after the
		/// first connection has no effect on that connection.
		/// </summary>
		private string m_connectionString;

		#region SQL

		/// <summary>
		/// Excludes MySQL's built-in schemas, so only user databases are listed, in alphabetical
		/// order.
		/// </summary>
		public const string databases_sql =
			"select schema_name\r\n" +
			"from information_schema.schemata\r\n" +
			"where schema_name not in ('information_schema', 'performance_schema', 'mysql', 'sys')\r\n" +
			"order by schema_name";

		public const string storedprocs_sql =
			"select routine_schema, routine_name \r\n" +
			"from information_schema.routines\r\n" +
			"order by routine_schema, routine_name";

		public const string tables_sql =
			"select table_schema, table_name \r\n" +
			"from information_schema.tables\r\n" +
			"where table_schema not in ('information_schema', 'mysql', 'sys', 'performance_schema')\r\n" +
			"and table_type = 'BASE TABLE'\r\n" +
			"order by table_schema, table_name";

		public const string views_sql =
			"select table_schema, table_name \r\n" +
			"from information_schema.tables\r\n" +
			"where table_schema not in ('information_schema', 'mysql', 'sys', 'performance_schema')\r\n" +
			"and table_type = 'VIEW'\r\n" +
			"order by table_schema, table_name";

		/// <summary>
		/// Returns the same eight columns as columns_sql plus schema and table at positions 8 and
		/// 9, which GetAllTableColumns uses to group rows; ordinal_position keeps each table's
		/// columns in declared order.
		/// </summary>
		public const string all_columns_sql =
			"select column_name, data_type, is_nullable, character_maximum_length, numeric_precision, numeric_scale, extra, column_type, table_schema, table_name\r\n" +
			"from information_schema.columns\r\n" +
			"order by table_schema, table_name, ordinal_position";

		/// <summary>
		/// The owner and tablename placeholders are filled by the parameters of those names that
		/// GetTableColumns adds.
		/// </summary>
		public const string columns_sql =
			"select column_name, data_type, is_nullable, character_maximum_length, numeric_precision, numeric_scale, extra, column_type\r\n" +
			"from information_schema.columns\r\n" +
			"where table_schema = ?owner and table_name = ?tablename\r\n" +
			"order by ordinal_position";

		/// <summary>
		/// A key_column_usage row has a referenced table only for foreign key columns, so this
		/// returns just those, with a multi-column key's columns in key order.
		/// </summary>
		public const string links_sql =
			"select constraint_name, table_schema, table_name, column_name,\r\n" +
			"referenced_table_schema, referenced_table_name, referenced_column_name\r\n" +
			"from information_schema.key_column_usage\r\n" +
			"where referenced_table_name is not null\r\n" +
			"order by table_schema, table_name, constraint_name, ordinal_position";

		/// <summary>
		/// MySQL names every primary key constraint PRIMARY, so filtering on that name selects
		/// primary key columns for every table.
		/// </summary>
		public const string all_primarykeys_sql =
			"select column_name, table_schema, table_name\r\n" +
			"from information_schema.key_column_usage\r\n" +
			"where constraint_name = 'PRIMARY'\r\n" +
			"order by table_schema, table_name, ordinal_position";

		public const string primarykeys_sql =
			"select column_name\r\n" +
			"from information_schema.key_column_usage\r\n" +
			"where constraint_name = 'PRIMARY'\r\n" +
			"and table_schema = ?schema\r\n" +
			"and table_name = ?tablename\r\n" +
			"order by ordinal_position";

		/// <summary>
		/// Because every primary key is named PRIMARY, the CASE builds a per-table name instead.
		/// For example, table orders in schema shop gets PK_shop_orders, which keeps different
		/// tables' keys apart when rows are grouped by constraint name.
		/// </summary>
		public const string all_unique_constraints_sql = @"SELECT 
    kcu.table_schema,
    kcu.table_name,
    kcu.column_name,
    CASE 
        WHEN tc.constraint_type = 'PRIMARY KEY' 
        THEN CONCAT('PK_', kcu.table_schema, '_', kcu.table_name)
        ELSE tc.constraint_name 
    END AS constraint_name
FROM information_schema.key_column_usage kcu
JOIN information_schema.table_constraints tc
    ON kcu.table_schema = tc.table_schema
    AND kcu.table_name = tc.table_name
    AND kcu.constraint_name = tc.constraint_name
WHERE tc.constraint_type IN ('UNIQUE', 'PRIMARY KEY')
    AND tc.table_schema NOT IN ('mysql', 'sys', 'performance_schema', 'information_schema')
order by kcu.table_schema, kcu.table_name, tc.constraint_name, kcu.ordinal_position";

		#endregion SQL

		public MySqlProvider()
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

		/// <summary>
		/// Returns at once when a connection already exists, so callers may invoke it before every
		/// query.
		/// </summary>
		protected override void MakeConnection()
		{
			if (m_connection != null)
				return;

			// Explicit credentials, when present, replace any user and password given in the
			// connection string.
			MySqlConnectionStringBuilder cnString = new MySqlConnectionStringBuilder(m_connectionString);
			if (m_credentials != null)
			{
				cnString.UserID = m_credentials.UserName;
				cnString.Password = m_credentials.Password;
			}
			cnString.AllowUserVariables = true;
			cnString.ConvertZeroDateTime = true;
			cnString.AllowLoadLocalInfile = false;

			var connection = new MySqlConnection();
			connection.ConnectionString = cnString.ConnectionString;
			try
			{
				// If Open fails, the new connection is disposed and the exception rethrown, so
				// m_connection stays null and a later call starts over.
				connection.Open();
			}
			catch
			{
				connection.Dispose();
				throw;
			}
			m_connection = connection;
			_ = m_connection.ServerVersion;
		}

		/// <summary>
		/// Returns the sql for concatinating the items together.
		/// </summary>
		/// <param name="items"></param>
		/// <returns></returns>
		public string Concat(params string[] items)
		{
			// Items are inserted verbatim, without quoting; for example ("a", "'-'", "b") yields
			// concat(a, '-', b). With no items it returns an empty string rather than concat().
			if (items.Length == 0)
				return string.Empty;
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			sb.Append("concat(");
			for (int i = 0; i < items.Length; ++i)
			{
				if (i != 0)
					sb.Append(", ");
				sb.Append(items[i]);
			}
			sb.Append(")");
			return sb.ToString();
		}

		public override DbParameter CreateParameter(string name, object value)
		{
			return new MySqlParameter(name, value);
		}

		public override DbParameter CreateQueryParameter(string name, object value)
		{
			return new MySqlParameter(name, value);
		}

		public override DbParameter CreateTypedParameter(string name, DataType dataType)
		{
			// String is the default, so any DataType with no case here, such as DateTime, is also
			// sent as a string.
			MySqlDbType dbType = MySqlDbType.String;

			switch (dataType)
			{
				case DataType.Date:
					dbType = MySqlDbType.String;
					break;
				case DataType.Integer:
					dbType = MySqlDbType.Int64;
					break;
				case DataType.Real:
					dbType = MySqlDbType.Double;
					break;
				case DataType.Bool:
					dbType = MySqlDbType.Bool;
					break;
				case DataType.Text:
					dbType = MySqlDbType.String;
					break;
				case DataType.Unknown:
					dbType = MySqlDbType.String;
					break;
			}

			// Unlike CreateParameter, the name goes through GetParameterSql, so "id" becomes
			// "@id".
			return new MySqlParameter(GetParameterSql(name), dbType);
		}

		public string DateLiteral(DateTime date)
		{
			// Produces a quoted eight-digit year-month-day literal with no separators, formatted
			// with the invariant culture so locale settings do not change the digits.
			return String.Format("'{0}'", date.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
		}

		public override string EscapeIdentifier(string identifier)
		{
			// Embedded backticks are doubled, so a`b becomes `a``b`.
			return "`" + identifier.Replace("`", "``") + "`";
		}

		protected override string GetRowLimitPostfixSql(int maxRows)
		{
			return $"limit {maxRows}";
		}

		public string GetFunctionSql(CriterionFunction function, string fieldAlias)
		{
			switch (function)
			{
				case CriterionFunction.None:
					return fieldAlias;
				case CriterionFunction.Date:
					return "date(" + fieldAlias + ")";
				case CriterionFunction.Month:
					return "month(" + fieldAlias + ")";
				case CriterionFunction.Quarter:
					return "quarter(" + fieldAlias + ")";
				case CriterionFunction.Year:
					return "year(" + fieldAlias + ")";
				default:
					// Any CriterionFunction value not listed above throws instead of producing
					// SQL.
					throw new ApplicationException("unknown function: " + function.ToString());
			}
		}

		public override string GetParameterSql(string parameterName)
		{
			return '@' + parameterName;
		}

		public override string GetBooleanParameterSql(string parameterName)
		{
			return GetParameterSql(parameterName);
		}

		public override char ParameterPrefix
		{
			get { return '@'; }
		}

		public override List<ParameterToken> GetParameterTokens(string sql)
		{
			return MySql_SqlTokenizer.GetParameterTokens(sql);
		}

		public override bool IsReadOnlySelect(string sql, out string reason)
		{
			return MySql_SqlTokenizer.IsReadOnlySelect(sql, out reason);
		}

		/// <summary>
		/// Returns the Sql for obtaining the date of the current server, plus or
		/// minus the offset value provided, in days.
		/// </summary>
		/// <param name="offset"></param>
		/// <returns></returns>
		public string GetRelativeDateSql(int offset)
		{
			// A negative offset moves the date back; -7 yields date_add(curdate(), interval -7
			// day).
			return $"date_add(curdate(), interval {offset} day)";
		}

		public string GetBooleanClauseSql(string operand, bool flag)
		{
			// When flag is false the operand is negated; operand active becomes not active.
			return (flag ? operand : "not " + operand);
		}

		public override string GetAutoIncrementSpecification(ref bool primaryKeySpecified)
		{
			// Returns the same type whatever the flag says, and leaves primaryKeySpecified
			// unchanged.
			return "mediumint auto_increment";
		}

		protected override string GetReturnIdentityClause(string identityColumn)
		{
			if (string.IsNullOrEmpty(identityColumn))
				return string.Empty;
			// Appended to the insert so the batch ends with a scalar query for the generated id,
			// which CompleteInsertCommand then reads.
			return "; SELECT LAST_INSERT_ID()";
		}

		protected override async Task<string> CompleteInsertCommand(DbCommand command, string identityColumn)
		{
			if (string.IsNullOrEmpty(identityColumn))
			{
				// The command does not return any results.
				int rowsAffected = await command.ExecuteNonQueryAsync();
				// Without an identity column, exactly one affected row counts as success; zero or
				// several rows throw.
				if (rowsAffected != 1)
					throw new ApplicationException("Failed to insert record.");
				return string.Empty;
			}
			else
			{
				// We need to get the identity value of the inserted row.
				object ret = await command.ExecuteScalarAsync();

				// The LAST_INSERT_ID() scalar comes back as text; a null result yields an empty
				// string.
				if (ret != null)
					return ret.ToString();
				return string.Empty;
			}
		}

		protected override string GetDropForeignKeyConstraintSql(string schema, string table, string constraint)
		{
			var sb = new System.Text.StringBuilder();
			sb.Append("alter table ");
			sb.SafeAppend(schema, this).Append('.');
			sb.SafeAppend(table, this);
			sb.Append(" drop foreign key ");
			sb.SafeAppend(constraint, this);
			return sb.ToString();
		}

		public override async Task<List<SchemaObject>> GetTables()
		{
			return await GetSchemaObjects(tables_sql, SchemaObjectType.Table).ConfigureAwait(false);
		}

		public override async Task<List<SchemaObject>> GetViews()
		{
			return await GetSchemaObjects(views_sql, SchemaObjectType.View).ConfigureAwait(false);
		}

		public override async Task<List<ForeignKey>> GetForeignKeys()
		{
			return await GetForeignKeys(links_sql).ConfigureAwait(false);
		}

		public async Task<List<string>> GetDatabaseNames()
		{
			return await ExecuteStringCollectionQuery(databases_sql).ConfigureAwait(false);
		}

		public async Task TestConnectionString()
		{
			// Any trivial query works; the call throws if connecting or running the query fails.
			await ExecuteStringCollectionQuery("select 'a'").ConfigureAwait(false);
		}

		private async Task<List<string>> ExecuteStringCollectionQuery(string query)
		{
			MakeConnection();
			return await DataProvider.ExecuteStringCollectionQuery(m_connection, query).ConfigureAwait(false);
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
			return all_primarykeys_sql;
		}

		protected override string GetPrimaryKeysSql()
		{
			return primarykeys_sql;
		}

		protected override string GetAllUniqueConstraintsSql()
		{
			return all_unique_constraints_sql;
		}

		// Update the length of a specified column
		protected override string GetResizeColumnSql(SchemaObject table, string columnName, int newLength)
		{
			// Looks the column up by exact, case-sensitive name and throws when the table has no
			// such column.
			var column = table.Columns.Find(c => c.Name == columnName);
			if (column == null)
				throw new ApplicationException("Column cannot be found.");

			var sb = new System.Text.StringBuilder();
			sb.Append("alter table ");
			sb.Append(EscapeIdentifier(table.Schema));
			sb.Append('.');
			sb.Append(EscapeIdentifier(table.ObjectName));
			sb.Append(" modify column ");
			sb.Append(EscapeIdentifier(columnName));
			// MODIFY COLUMN replaces the whole column definition, and only nullability is carried
			// over. For example, a nullable name column in shop.customers with length 200 gives
			// alter table `shop`.`customers` modify column `name` nvarchar(200) null.
			sb.Append($" nvarchar({newLength})");
			sb.Append(column.IsNullable ? " null" : " not null");
			return sb.ToString();
		}

		protected override async Task<Dictionary<string, List<Column>>> GetAllTableColumns()
		{
			MakeConnection();

			using (var command = m_connection.CreateCommand())
			{
				command.CommandText = GetAllColumnsSql();
				using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
				{
					var tableColumns = new Dictionary<string, List<Column>>();

					while (reader.Read())
					{
						string name = reader.GetString(0);
						string dataTypeStr = reader.GetString(1);
						bool isNullable = reader.GetString(2) == "YES";
						// -1 stands for a null length, precision or scale, as when an int column
						// has no character length.
						long maxLength = reader.IsDBNull(3) ? -1 : reader.GetInt64(3);
						int precision = reader.IsDBNull(4) ? -1 : reader.GetByte(4);
						int scale = reader.IsDBNull(5) ? -1 : reader.GetByte(5);
						// The extra column holds flags such as auto_increment, which marks
						// identity columns.
						bool isIdentity = reader.GetString(6).IndexOf("auto_increment") != -1;
						string columnType = reader.GetString(7);
						string schema = reader.GetString(8);
						string table = reader.GetString(9);

						// Rows are grouped under a "schema.table" key; for example, shop and
						// orders give shop.orders.
						string key = schema + "." + table;

						DataType dataType = MapDataType(dataTypeStr, columnType);

						// A table's list is created at its first row; later rows append to it in
						// ordinal order.
						if (!tableColumns.ContainsKey(key))
							tableColumns[key] = new List<Column>();

						tableColumns[key].Add(new Column(name, dataType, dataTypeStr, isNullable, maxLength, precision, scale, isIdentity));
					}

					await reader.CloseAsync().ConfigureAwait(false);
					return tableColumns;
				}
			}
		}

		/// <summary>
		/// Reads the same fields as GetAllTableColumns for one table, selected by the owner and
		/// tablename parameters.
		/// </summary>
		public virtual async Task<List<Column>> GetTableColumns(string schema, string table)
		{
			MakeConnection();

			using (var command = m_connection.CreateCommand())
			{
				command.CommandText = GetColumnsSql();
				command.Parameters.Add(CreateParameter("owner", schema));
				command.Parameters.Add(CreateParameter("tablename", table));

				using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
				{
					var columns = new List<Column>();

					while (reader.Read())
					{
						string name = reader.GetString(0);
						string dataTypeStr = reader.GetString(1);
						bool isNullable = reader.GetString(2) == "YES";
						long maxLength = reader.IsDBNull(3) ? -1 : reader.GetInt64(3);
						int precision = reader.IsDBNull(4) ? -1 : reader.GetByte(4);
						int scale = reader.IsDBNull(5) ? -1 : reader.GetByte(5);
						bool isIdentity = reader.GetString(6).IndexOf("auto_increment") != -1;
						string columnType = reader.GetString(7);

						DataType dataType = MapDataType(dataTypeStr, columnType);

						columns.Add(new Column(name, dataType, dataTypeStr, isNullable, maxLength, precision, scale, isIdentity));
					}
					await reader.CloseAsync().ConfigureAwait(false);
					return columns;
				}
			}
		}

		private DataType MapDataType(string dataTypeStr, string columnType)
		{
			DataType ret;
			switch (dataTypeStr)
			{
				case "bit":
				case "bool":
				case "boolean":
					ret = DataType.Bool;
					break;
				case "date":
					ret = DataType.Date;
					break;
				case "datetime":
				case "timestamp":
					ret = DataType.DateTime;
					break;
				case "tinyint":
					// MySQL stores BOOL as tinyint(1), so only that exact column type maps to
					// Bool; tinyint(4) maps to Integer.
					if (columnType == "tinyint(1)")
						ret = DataType.Bool;
					else
						ret = DataType.Integer;
					break;
				case "int":
				case "integer":
				case "smallint":
				case "mediumint":
				case "bigint":
					ret = DataType.Integer;
					break;
				case "dec":
				case "real":
				case "decimal":
				case "double":
				case "float":
				case "double_precision":
					ret = DataType.Real;
					break;
				default:
					// Anything not listed, such as varchar, json or blob, falls back to Text.
					ret = DataType.Text;
					break;
			}
			return ret;
		}

		protected override string ReverseMapDataType(DataType dataType, long maxLength, int precision, int scale)
		{
			switch (dataType)
			{
				case DataType.Bool:
					return "bit";
				case DataType.Date:
				// Date and DateTime both become datetime, so a Date column read back from the
				// database maps to DateTime.
				case DataType.DateTime:
					return "datetime";
				case DataType.Integer:
					return "int";
				case DataType.Real:
					// For example, precision 10 and scale 2 give decimal(10, 2).
					return $"decimal({precision}, {scale})";
				case DataType.Text:
				default:
					return $"nvarchar({maxLength})";
			}
		}

		public override object ConvertDateValue(object value, DataType dataType, Column column)
		{
			// Blank or whitespace-only strings become null instead of being parsed.
			if (value is string && String.IsNullOrWhiteSpace(value as string))
				return null;
			if (value is DateTime)
				return ((DateTime)value).ToString("yyyy-MM-ddTHH:mm:ss.FFFFFF", CultureInfo.InvariantCulture);
			else
				return Convert.ToDateTime(value, CultureInfo.InvariantCulture).ToString("yyyy-MM-ddTHH:mm:ss.FFFFFF", CultureInfo.InvariantCulture);
		}

		public string GetRdbmsName()
		{
			return "MySQL";
		}

		protected override string GetRdbmsVersionSql()
		{
			return "select version()";
		}

	}
}
