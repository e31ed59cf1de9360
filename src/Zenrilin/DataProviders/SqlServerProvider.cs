/*
 * Gives the generic data provider its SQL Server behaviour: opening an encrypted connection with
 * an allowed authentication method, reading schema metadata from the sys catalog views, and
 * producing T-SQL fragments for renames, resizes, inserts, dates and parameters. Every query
 * method first calls MakeConnection, which opens the shared m_connection once and returns early on
 * later calls, so the connection string and any credentials must be set before the first query.
 * Column metadata is read row by row and mapped from SQL Server type names to DataType, and
 * ReverseMapDataType maps the other way when columns are created. Parsing of query text is handed
 * to SqlServer_SqlTokenizer.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Zenrilin.Specification;

namespace Zenrilin.DataProviders
{
	public class SqlServerProvider : DataProvider, IDataProvider
	{
		/// <summary>
		/// Holds whatever was assigned through ConnectionString; MakeConnection reads it only when
		/// it opens the first connection, so a later assignment does not change a connection that
		/// is already open.
		/// </summary>
		private string m_connectionString;

		public SqlServerProvider()
		{
		}

		public override void Dispose()
		{
			base.Dispose();
		}

		/// <summary>
		/// Write-only; MakeConnection parses the string with SqlConnectionStringBuilder and then
		/// layers credentials and the encryption setting over it.
		/// </summary>
		public string ConnectionString
		{
			set { m_connectionString = value; }
		}

		/// <summary>
		/// Authentication modes accepted when the application is not self-hosted; NotSpecified is
		/// included so a plain connection string with a user name and password passes the check in
		/// MakeConnection.
		/// </summary>
		private static readonly HashSet<SqlAuthenticationMethod> UserCredentialAuthenticationMethods = new()
		{
			SqlAuthenticationMethod.NotSpecified,
			SqlAuthenticationMethod.SqlPassword,
			SqlAuthenticationMethod.ActiveDirectoryPassword,
			SqlAuthenticationMethod.ActiveDirectoryServicePrincipal
		};

		protected override void MakeConnection()
		{
			if (m_connection != null) // reuse connections
			{
				return;
			}

			var builder = new SqlConnectionStringBuilder(m_connectionString);
			// Credentials held by the provider take precedence over the connection string:
			// integrated security is switched off and the user name and password are replaced.
			if (m_credentials != null)
			{
				builder.IntegratedSecurity = false;
				builder.UserID = m_credentials.UserName;
				builder.Password = m_credentials.Password;
			}

			// Encryption is forced on whatever the connection string asked for.
			builder.Encrypt = SqlConnectionEncryptOption.Mandatory;

			// The check runs after the credential override, so supplying credentials clears
			// IntegratedSecurity and leaves only the Authentication value to be tested.
			if (!ApplicationSettings.IsSelfHosted)
			{
				// don't allow certain authentication methods for security
				if (builder.IntegratedSecurity || !UserCredentialAuthenticationMethods.Contains(builder.Authentication))
				{
					throw new ApplicationException($"SQL Server authentication method \"{builder.Authentication}\" is not supported.");
				}
			}

			var connection = new SqlConnection();
			connection.ConnectionString = builder.ConnectionString;
			connection.Open();
			// m_connection is assigned only after Open succeeds, so a failed open leaves it null
			// and the next call tries again.
			m_connection = connection;
			_ = m_connection.ServerVersion; // examples: "8.00.2039", "8.50.1600", "9.00.5000.00", "10.50.2500"
		}

		public const string storedprocs_sql_2005 =
@"select s.name as owner, p.name as stored_proc
from sys.procedures p join sys.schemas s on
p.schema_id = s.schema_id
order by s.name, p.name";

		public const string tables_sql_2005 =
@"select s.name as owner, t.name as table_name
from sys.tables t join sys.schemas s on
t.schema_id = s.schema_id
order by s.name, t.name";

		public const string views_sql_2005 =
@"select s.name as owner, v.name as table_name
from sys.views v join sys.schemas s on
v.schema_id = s.schema_id
order by s.name, v.name";

		/// <summary>
		/// Returns one row per column of every user table, grouped by schema and table and in
		/// column_id order; GetAllTableColumns reads the nine columns by position, so their order
		/// here must stay in step with that reader.
		/// </summary>
		public const string all_columns_sql_2005 =
@"select c.name as column_name, ty.name as data_type, c.is_nullable, c.max_length, c.precision, c.scale, c.is_identity,
s.name as schema_name, t.name as table_name
from sys.tables t
inner join sys.schemas s on t.schema_id = s.schema_id
inner join sys.columns c on t.object_id = c.object_id
inner join sys.types ty on c.user_type_id = ty.user_type_id
order by s.name, t.name, c.column_id";

		private string GetAllColumnsSql()
		{
			return all_columns_sql_2005;
		}

		public const string columns_sql_2005 =
@"select c.name as column_name, t.name as data_type, c.is_nullable, c.max_length, c.precision, c.scale, is_identity
from sys.columns c join sys.types t on
c.system_type_id = t.system_type_id and
t.system_type_id = t.user_type_id
where object_id = object_id(@schema + '.' + @tablename)
order by c.column_id";

		private string GetColumnsSql()
		{
			return columns_sql_2005;
		}

		/// <summary>
		/// One row per column of each enabled foreign key, referencing side first and referenced
		/// side after; multi-column keys come out in constraint_column_id order, and keys whose
		/// referenced object has no name are dropped.
		/// </summary>
		public const string links_sql_2005 =
@"select f.name as name, schema_name(objectproperty(f.parent_object_id, N'SchemaId')) as owner,
object_name(f.parent_object_id) as table_name,
col_name(fc.parent_object_id, fc.parent_column_id) as column_name,
schema_name(objectproperty(f.referenced_object_id, N'SchemaId')) as foreign_owner,
object_name(f.referenced_object_id) as foreign_table,
col_name(fc.referenced_object_id, fc.referenced_column_id) as foreign_column
from sys.foreign_keys as f inner join sys.foreign_key_columns as fc
on f.object_id = fc.constraint_object_id
where is_disabled = 0 and object_name(f.referenced_object_id) is not null
order by owner, table_name, f.name, fc.constraint_column_id";

		/// <summary>
		/// Primary-key columns of all tables, ordered by key_ordinal so composite keys keep their
		/// declared column order.
		/// </summary>
		public const string all_primarykeys_sql_2005 =
@"select c.name as column_name, s.name AS schema_name, t.name AS table_name
from sys.indexes as i
inner join sys.index_columns as ic on i.object_id = ic.object_id and i.index_id = ic.index_id
inner join sys.columns as c on ic.object_id = c.object_id and c.column_id = ic.column_id
inner join sys.tables as t on i.object_id = t.object_id
inner join sys.schemas as s on t.schema_id = s.schema_id
where i.is_primary_key = 1
order by s.name, t.name, ic.key_ordinal";

		protected override string GetAllPrimaryKeysSql()
		{
			return all_primarykeys_sql_2005;
		}

		public const string primarykeys_sql_2005 =
@"select c.name as column_name
from sys.indexes as i
inner join sys.index_columns as ic on i.object_id = ic.object_id and i.index_id = ic.index_id
inner join sys.columns as c on ic.object_id = c.object_id and c.column_id = ic.column_id
where i.is_primary_key = 1
and i.object_id = object_id(@schema + '.' + @tablename)
order by ic.key_ordinal";

		protected override string GetPrimaryKeysSql()
		{
			return primarykeys_sql_2005;
		}

		/// <summary>
		/// Columns of every primary-key ('PK') and unique ('UQ') constraint outside the sys, guest
		/// and INFORMATION_SCHEMA schemas, one row per column, ordered so that the columns of one
		/// constraint are adjacent and in key order.
		/// </summary>
		public const string all_unique_constraints_sql =
@"SELECT 
    s.name AS schema_name,
    t.name AS table_name,
    c.name AS column_name,
    kc.name AS constraint_name
FROM sys.schemas s
JOIN sys.tables t 
    ON s.schema_id = t.schema_id
JOIN sys.key_constraints kc
    ON t.object_id = kc.parent_object_id
JOIN sys.index_columns ic 
    ON kc.parent_object_id = ic.object_id 
    AND kc.unique_index_id = ic.index_id
JOIN sys.columns c 
    ON ic.object_id = c.object_id 
    AND ic.column_id = c.column_id
WHERE kc.type IN ('PK', 'UQ')
    AND s.name NOT IN ('sys', 'guest', 'INFORMATION_SCHEMA')
order by s.name, t.name, kc.name, ic.key_ordinal";

		protected override string GetAllUniqueConstraintsSql()
		{
			return all_unique_constraints_sql;
		}

		/// <summary>
		/// Closing brackets inside the name are doubled so they do not end the bracketed identifier
		/// early, e.g. a]b becomes [a]]b].
		/// </summary>
		public override string EscapeIdentifier(string identifier)
		{
			return "[" + identifier.Replace("]", "]]") + "]";
		}

		/// <summary>
		/// Builds one ALTER TABLE ... ALTER COLUMN statement; e.g. an nvarchar column Name of dbo.T
		/// that disallows nulls, resized to 200, gives: alter table [dbo].[T] alter column [Name]
		/// nvarchar(200) not null. The column is found by exact, case-sensitive name in
		/// table.Columns, and an ApplicationException is thrown if it is absent.
		/// </summary>
		protected override string GetResizeColumnSql(SchemaObject table, string columnName, int newLength)
		{
			var sql = new StringBuilder();
			sql.Append("alter table ");
			sql.Append(EscapeIdentifier(table.Schema));
			sql.Append('.');
			sql.Append(EscapeIdentifier(table.ObjectName));
			sql.Append(" alter column ");
			sql.Append(EscapeIdentifier(columnName));
			var column = table.Columns.Find(c => c.Name == columnName) ?? throw new ApplicationException("Column cannot be found.");
			// need to preserve data type of either nvarchar or varchar
			if (column.DbDataType.Contains("nvarchar", StringComparison.OrdinalIgnoreCase))
			{
				sql.Append($" nvarchar({newLength})");
			}
			else
			{
				// Any other type, including non-character types, is written as varchar.
				sql.Append($" varchar({newLength})");
			}
			// Nullability is restated from the cached column so the statement keeps it as it was.
			sql.Append(column.IsNullable ? " null" : " not null");
			return sql.ToString();
		}

		/// <summary>
		/// Loads the columns of all tables in one query and groups them under a "schema.table" key,
		/// each list in column_id order; the command and reader are disposed in finally blocks even
		/// when reading throws.
		/// </summary>
		protected override async Task<Dictionary<string, List<Column>>> GetAllTableColumns()
		{
			MakeConnection();
			var command = m_connection.CreateCommand();
			try
			{
				command.CommandText = GetAllColumnsSql();
				DbDataReader reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
				try
				{
					var tableColumns = new Dictionary<string, List<Column>>();
					while (reader.Read())
					{
						string columnName = reader.GetString(0);
						string dataTypeStr = reader.GetString(1);
						bool isNullable = reader.GetBoolean(2);
						// In sys.columns, max_length is a smallint and precision and scale are
						// tinyint, hence GetInt16 and GetByte; a max_length of -1 marks a max type
						// such as nvarchar(max).
						int maxLengthBytes = reader.GetInt16(3);
						int precision = reader.GetByte(4);
						int scale = reader.GetByte(5);
						bool isIdentity = reader.GetBoolean(6);
						// Example: an nvarchar(50) column reports 100 bytes and becomes 50; a max
						// column keeps -1 because only positive lengths are halved.
						if ((dataTypeStr == "nchar" || dataTypeStr == "nvarchar") && maxLengthBytes > 0)
						{
							// convert number of bytes to number of characters for Unicode types
							maxLengthBytes /= 2;
						}
						string schemaName = reader.GetString(7);
						string tableName = reader.GetString(8);
						string key = $"{schemaName}.{tableName}";
						DataType dataType = MapDataType(dataTypeStr);
						// The first row of a table creates its list; rows arrive already ordered,
						// so appending keeps the column order.
						if (!tableColumns.ContainsKey(key))
						{
							tableColumns[key] = new List<Column>();
						}
						tableColumns[key].Add(new Column(columnName, dataType, dataTypeStr, isNullable, maxLengthBytes, precision, scale, isIdentity));
					}

					await reader.CloseAsync().ConfigureAwait(false);
					return tableColumns;
				}
				finally
				{
					if (reader != null)
						reader.Dispose();
				}
			}
			finally
			{
				if (command != null)
					command.Dispose();
			}
		}

		/// <summary>
		/// Uses the same row mapping as GetAllTableColumns for a single table; an unknown schema or
		/// table makes object_id return null, so the query matches no rows and the list comes back
		/// empty.
		/// </summary>
		public async Task<List<Column>> GetTableColumns(string schema, string table)
		{
			MakeConnection();
			var command = m_connection.CreateCommand();
			try
			{
				command.CommandText = GetColumnsSql();
				// Parameter names match the @schema and @tablename placeholders in
				// columns_sql_2005.
				command.Parameters.Add(CreateParameter("schema", schema));
				command.Parameters.Add(CreateParameter("tablename", table));
				DbDataReader reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
				try
				{
					var columns = new List<Column>();
					while (reader.Read())
					{
						string columnName = reader.GetString(0);
						string dataTypeStr = reader.GetString(1);
						bool isNullable = reader.GetBoolean(2);
						int maxLengthBytes = reader.GetInt16(3);
						int precision = reader.GetByte(4);
						int scale = reader.GetByte(5);
						bool isIdentity = reader.GetBoolean(6);
						if ((dataTypeStr == "nchar" || dataTypeStr == "nvarchar") && maxLengthBytes > 0)
						{
							// convert number of bytes to number of characters for Unicode types
							maxLengthBytes /= 2;
						}
						DataType dataType = MapDataType(dataTypeStr);
						columns.Add(new Column(columnName, dataType, dataTypeStr, isNullable, maxLengthBytes, precision, scale, isIdentity));
					}
					await reader.CloseAsync().ConfigureAwait(false);
					return columns;
				}
				finally
				{
					if (reader != null)
						reader.Dispose();
				}
			}
			finally
			{
				if (command != null)
					command.Dispose();
			}
		}

		/// <summary>
		/// Renames through sp_rename, which takes the old column as a dotted schema.table.column
		/// path and the new name as a bare name; both are passed as parameters rather than being
		/// written into the command text.
		/// </summary>
		public override async Task RenameColumn(string schemaName, string tableName, string columnName, string newColumnName)
		{
			var columnFullNameSb = new StringBuilder();
			// Each part goes through SqlUtils.SafeAppend with this provider before the parts are
			// joined with dots.
			SqlUtils.SafeAppend(columnFullNameSb, schemaName, this).Append('.');
			SqlUtils.SafeAppend(columnFullNameSb, tableName, this).Append('.');
			SqlUtils.SafeAppend(columnFullNameSb, columnName, this);
			string columnFullName = columnFullNameSb.ToString();
			MakeConnection();
			var command = m_connection.CreateCommand();
			try
			{
				command.CommandText = "exec sp_rename @columnName, @newColumnName, 'COLUMN'";
				DbParameter colNameParam = command.CreateParameter();
				colNameParam.ParameterName = "@columnName";
				colNameParam.Value = columnFullName;
				command.Parameters.Add(colNameParam);
				DbParameter newColNameParam = command.CreateParameter();
				newColNameParam.ParameterName = "@newColumnName";
				newColNameParam.Value = newColumnName;
				command.Parameters.Add(newColNameParam);
				await command.ExecuteNonQueryAsync().ConfigureAwait(false);
			}
			finally
			{
				if (command != null)
					command.Dispose();
			}
		}

		public override DbParameter CreateParameter(string name, object value)
		{
			return new SqlParameter(name, value);
		}

		public override DbParameter CreateQueryParameter(string name, object value)
		{
			return new SqlParameter(name, value);
		}

		/// <summary>
		/// Maps the DataType to a DbType, with Date, DateTime, Text and any unlisted value such as
		/// DateTimeTZ staying as String; the name gets its '@' prefix through GetParameterSql,
		/// whereas CreateParameter uses the name as passed.
		/// </summary>
		public override DbParameter CreateTypedParameter(string name, DataType dataType)
		{
			DbType dbType = DbType.String;
			switch (dataType)
			{
				case DataType.Bool:
					dbType = DbType.Boolean;
					break;
				case DataType.Integer:
					dbType = DbType.Int64;
					break;
				case DataType.Real:
					dbType = DbType.Double;
					break;
				case DataType.Date:
					dbType = DbType.String;
					break;
				case DataType.DateTime:
					dbType = DbType.String;
					break;
				case DataType.Text:
					dbType = DbType.String;
					break;
			}
			return new SqlParameter(GetParameterSql(name), dbType);
		}

		public override async Task<List<SchemaObject>> GetTables()
		{
			MakeConnection();
			return await GetSchemaObjects(tables_sql_2005, SchemaObjectType.Table).ConfigureAwait(false);
		}

		public override async Task<List<SchemaObject>> GetViews()
		{
			MakeConnection();
			List<SchemaObject> views = await GetSchemaObjects(views_sql_2005, SchemaObjectType.View).ConfigureAwait(false);
			// exclude some views that should remain hidden
			return views.Where(view => !(view.Schema == "sys" && view.ObjectName == "database_firewall_rules")).ToList();
		}

		public override async Task<List<ForeignKey>> GetForeignKeys()
		{
			return await GetForeignKeys(links_sql_2005).ConfigureAwait(false);
		}

		/// <summary>
		/// Lists every database name from the master catalog of the current server through the
		/// shared connection.
		/// </summary>
		public async Task<List<string>> GetDatabaseNames()
		{
			string sql =
				"select name from master..sysdatabases";
			return await ExecuteStringCollectionQuery(sql).ConfigureAwait(false);
		}

		public async Task TestConnectionString()
		{
			// this throws if the connection string isn't valid
			await ExecuteStringCollectionQuery("select 'a'").ConfigureAwait(false);
		}

		/// <summary>
		/// Opens or reuses the connection before handing it to the base-class helper that runs the
		/// query.
		/// </summary>
		private async Task<List<string>> ExecuteStringCollectionQuery(string query)
		{
			MakeConnection();
			return await DataProvider.ExecuteStringCollectionQuery(m_connection, query).ConfigureAwait(false);
		}

		public override string GetParameterSql(string parameterName)
		{
			return "@" + parameterName;
		}

		/// <summary>
		/// Kept in step with GetParameterSql, which writes the same '@'.
		/// </summary>
		public override char ParameterPrefix => '@';

		/// <summary>
		/// A fresh SqlServer_SqlTokenizer does the parsing, so bracketed identifiers and nested
		/// comments follow SQL Server rules.
		/// </summary>
		public override List<ParameterToken> GetParameterTokens(string sql)
		{
			return SqlServer_SqlTokenizer.GetParameterTokens(sql);
		}

		public override bool IsReadOnlySelect(string sql, out string? reason)
		{
			return SqlServer_SqlTokenizer.IsReadOnlySelect(sql, out reason);
		}

		/// <summary>
		/// T-SQL comparisons take no boolean literal, so the flag becomes 1 or 0, e.g. ("IsActive",
		/// true) gives IsActive = 1.
		/// </summary>
		public string GetBooleanClauseSql(string operand, bool flag)
		{
			return operand + " = " + (flag ? "1" : "0");
		}

		/// <summary>
		/// Returns an int identity column starting at 1 and stepping by 1; primaryKeySpecified is
		/// left unchanged.
		/// </summary>
		public override string GetAutoIncrementSpecification(ref bool primaryKeySpecified)
		{
			return "int identity(1, 1)";
		}

		/// <summary>
		/// The appended select runs in the same batch as the insert, so scope_identity returns the
		/// identity value that insert produced, cast to bigint; with no identity column nothing is
		/// appended.
		/// </summary>
		protected override string GetReturnIdentityClause(string identityColumn)
		{
			if (string.IsNullOrEmpty(identityColumn))
				return string.Empty;
			return "; select cast(scope_identity() as bigint)";
		}

		/// <summary>
		/// Pairs with GetReturnIdentityClause: without an identity column the insert must report
		/// exactly one affected row or an ApplicationException is raised; with one, the scalar from
		/// the appended select is returned as text.
		/// </summary>
		protected override async Task<string> CompleteInsertCommand(DbCommand command, string identityColumn)
		{
			if (string.IsNullOrEmpty(identityColumn))
			{
				if (await command.ExecuteNonQueryAsync() != 1)
					throw new ApplicationException("Failed to insert record.");
				return string.Empty;
			}
			else
			{
				object result = await command.ExecuteScalarAsync();
				// A DBNull scalar also yields an empty string, since DBNull.ToString returns
				// String.Empty.
				if (result != null)
					return result.ToString();
				else
					return string.Empty;
			}
		}

		/// <summary>
		/// E.g. maxRows 100 gives "top 100"; the text carries no select keyword of its own.
		/// </summary>
		protected override string GetRowLimitPrefixSql(int maxRows)
		{
			return $"top {maxRows}";
		}

		/// <summary>
		/// Wraps a field alias in the T-SQL for the chosen criterion function; a value with no case
		/// here throws.
		/// </summary>
		public string GetFunctionSql(CriterionFunction function, string fieldAlias)
		{
			switch (function)
			{
				case CriterionFunction.None:
					return fieldAlias;

				case CriterionFunction.Date:
					// Counts whole days from day 0 and adds them back to day 0, which drops the
					// time part and leaves midnight of the same date.
					return "dateadd(day, datediff(day, 0, " + fieldAlias + "), 0)";

				// Month, quarter and year come back as integers, e.g. a quarter is 1 to 4.
				case CriterionFunction.Month:
					return "datepart(m, " + fieldAlias + ")";

				case CriterionFunction.Quarter:
					return "datepart(q, " + fieldAlias + ")";

				case CriterionFunction.Year:
					return "datepart(yyyy, " + fieldAlias + ")";

				default:
					throw new ApplicationException("unknown function: " + function.ToString());
			}
		}

		/// <summary>
		/// Joins expressions with the T-SQL + operator, e.g. ("a", "' '", "b") gives a + ' ' + b;
		/// an empty array gives an empty string.
		/// </summary>
		public string Concat(params string[] items)
		{
			var sb = new StringBuilder();
			for (int i = 0; i < items.Length; i++)
			{
				if (i != 0)
				{
					sb.Append(" + ");
				}

				sb.Append(items[i]);
			}
			return sb.ToString();
		}

		/// <summary>
		/// Writes the date as quoted yyyyMMdd digits with no separators, a form SQL Server reads
		/// the same way under any language or date-format setting.
		/// </summary>
		public string DateLiteral(DateTime date)
		{
			return string.Format("'{0}'", date.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
		}

		/// <summary>
		/// Offset 0 gives midnight today, -1 midnight yesterday and 7 midnight a week ahead;
		/// dateadd turns the integer offset into that many days after day 0 before adding the day
		/// count.
		/// </summary>
		public string GetRelativeDateSql(int offset)
		{
			// Get rid of the time part and add the offset in days.
			return "dateadd(day, datediff(day, 0, getdate()), " + offset.ToString() + ")";
		}

		/// <summary>
		/// Turns a date value into ISO-style text whose fractional digits fit the target column;
		/// blank or whitespace strings become null.
		/// </summary>
		public override object? ConvertDateValue(object? value, DataType dataType, Column? tableColumn)
		{
			if (value is string asString && string.IsNullOrWhiteSpace(asString))
			{
				return null;
			}

			string formatString = "yyyy-MM-ddTHH:mm:ss";
			// Without a table column the format stops at whole seconds, and a datetime2 or
			// datetimeoffset column whose scale is 0 or outside 1 to 7 also gets no fraction; e.g.
			// datetime2(3) gives yyyy-MM-ddTHH:mm:ss.fff.
			if (tableColumn != null)
			{
				// if the column specifies the number of digits (e.g. datetime2(3))
				// include those many fraction (fff) characters
				if (tableColumn.DbDataType == "datetime")
				{
					formatString += ".fff"; // fixed 3 digits for datetime
				}
				else if (tableColumn.DbDataType == "datetime2" || tableColumn.DbDataType == "datetimeoffset")
				{
					// Check if Scale is in range (1-7)
					if (tableColumn.Scale >= 1 && tableColumn.Scale <= 7)
					{
						// Append the dynamic number of 'f' characters (e.g., .ffff for 4)
						string fractionalSeconds = "." + new string('f', tableColumn.Scale);
						formatString += fractionalSeconds;
					}
				}
			}

			// Offset-aware values keep their offset in the output through the zzz specifier, e.g.
			// +00:00 for a value treated as UTC.
			if (dataType == DataType.DateTimeTZ)
			{
				DateTimeOffset dateTimeOffset;
				if (value is DateTimeOffset)
				{
					dateTimeOffset = (DateTimeOffset)value;
				}
				else if (value is DateTime)
				{
					// treat a plain date and time value as UTC
					dateTimeOffset = new DateTimeOffset(DateTime.SpecifyKind((DateTime)value, DateTimeKind.Utc));
				}
				else
				{
					// assume UTC when the text has no offset
					dateTimeOffset = DateTimeOffset.Parse(value.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
				}

				return dateTimeOffset.ToString(formatString + "zzz", CultureInfo.InvariantCulture);
			}
			else if (value is DateTime dateTime)
			{
				return dateTime.ToString(formatString, CultureInfo.InvariantCulture);
			}
			else
			{
				// Other values, such as date strings, are converted with the invariant culture
				// before formatting.
				return Convert.ToDateTime(value, CultureInfo.InvariantCulture).ToString(formatString, CultureInfo.InvariantCulture);
			}
		}

		/// <summary>
		/// Maps a sys.types name to DataType; any name not listed, including char, nchar and binary
		/// types, becomes Text.
		/// </summary>
		private DataType MapDataType(string dataTypeStr)
		{
			DataType dataType;
			switch (dataTypeStr)
			{
				case "date":
					dataType = DataType.Date;
					break;
				case "datetime":
				case "datetime2":
					dataType = DataType.DateTime;
					break;
				case "datetimeoffset":
					dataType = DataType.DateTimeTZ;
					break;
				case "bit":
					dataType = DataType.Bool;
					break;
				case "smallint":
				case "int":
				case "bigint":
				case "tinyint":
					dataType = DataType.Integer;
					break;
				case "real":
				case "numeric":
				case "decimal":
				case "smallmoney":
				case "money":
				case "float":
					dataType = DataType.Real;
					break;
				case "varchar":
				case "nvarchar":
				default:
					dataType = DataType.Text;
					break;
			}

			return dataType;
		}

		/// <summary>
		/// Chooses the column type used when a column is created: Real keeps the given precision
		/// and scale as decimal(p, s), and date-time and text values become nvarchar of maxLength,
		/// e.g. Text with maxLength 100 gives nvarchar(100).
		/// </summary>
		protected override string ReverseMapDataType(DataType dataType, long maxLength, int precision, int scale)
		{
			switch (dataType)
			{
				case DataType.Bool:
					return "bit";

				case DataType.Date:
					return "datetime";

				case DataType.Integer:
					return "int";

				case DataType.Real:
					return $"decimal({precision}, {scale})";

				case DataType.DateTime:
				case DataType.DateTimeTZ:
				case DataType.Text:
				default:
					return $"nvarchar({maxLength})";
			}
		}

		public string GetRdbmsName()
		{
			return "SQL Server";
		}

		protected override string GetRdbmsVersionSql()
		{
			return "select @@version";
		}
	}
}
