/*
 * Adapts the shared DataProvider base to ClickHouse. Schema reads come from system.databases,
 * system.tables and system.columns, with the system databases filtered out, and identifiers are
 * quoted with backticks while parameters are written with '@'. MakeConnection opens one connection
 * lazily; the metadata methods call it first and reuse m_connection once it is set. Foreign keys
 * come back as an empty list, unique constraints as a query that returns no rows, and
 * auto-increment columns are refused. The provider also supplies the SQL fragments the query
 * builder asks for: concat, date literals, relative dates and date-part functions.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Threading.Tasks;
using ClickHouse.Client.ADO;
using ClickHouse.Client.ADO.Parameters;
using Zenrilin.Specification;
using ForeignKey = Zenrilin.Specification.ForeignKey;

namespace Zenrilin.DataProviders
{
	/// <summary>
	/// ClickHouse, through its HTTP interface. Databases play the part of schemas; ClickHouse has no
	/// foreign keys and no unique constraints.
	/// </summary>
	public class ClickHouseProvider : DataProvider, IDataProvider
	{
		/// <summary>
		/// Set only through the write-only ConnectionString property and read when MakeConnection
		/// first connects.
		/// </summary>
		private string m_connectionString;

		/// <summary>
		/// A SQL list literal that is spliced into the catalog queries below, so that both
		/// spellings of information_schema are excluded along with system.
		/// </summary>
		private const string SystemDatabases = "('system', 'INFORMATION_SCHEMA', 'information_schema')";

		private const string databases_sql = "select name from system.databases where name not in " + SystemDatabases + " order by name";

		/// <summary>
		/// Tables and views are told apart by engine name: any engine ending in View, such as
		/// MaterializedView, counts as a view, and every other engine counts as a table.
		/// </summary>
		private const string tables_sql = "select database, name from system.tables where database not in " + SystemDatabases + " and engine not like '%View' order by database, name";

		private const string views_sql = "select database, name from system.tables where database not in " + SystemDatabases + " and engine like '%View' order by database, name";

		/// <summary>
		/// The position order keeps each table's columns in table order, because GetAllTableColumns
		/// appends them as they are read.
		/// </summary>
		private const string all_columns_sql = "select name, type, database, table from system.columns where database not in " + SystemDatabases + " order by database, table, position";

		private const string all_primarykeys_sql = "select name, database, table from system.columns where is_in_primary_key = 1 and database not in " + SystemDatabases + " order by database, table, position";

		/// <summary>
		/// Key columns come back in the table's column order, picked by the is_in_primary_key flag.
		/// </summary>
		private const string primarykeys_sql = "select name from system.columns where is_in_primary_key = 1 and database = @schema and table = @tablename order by position";

		/// <summary>
		/// This yields seven text columns and never a row, because where 0 is false. It stands in
		/// for the unique-constraint query, since ClickHouse has none.
		/// </summary>
		private const string no_rows_sql = "select '', '', '', '', '', '', '' where 0";

		public string ConnectionString
		{
			set { m_connectionString = value; }
		}

		protected override void MakeConnection()
		{
			// An already open connection is reused, so repeated metadata calls share it.
			if (m_connection != null)
				return;

			var builder = new DbConnectionStringBuilder { ConnectionString = m_connectionString };
			if (m_credentials != null)
			{
				// Setting the builder entries replaces any Username or Password already present in
				// the connection string.
				builder["Username"] = m_credentials.UserName;
				builder["Password"] = m_credentials.Password;
			}
			var connection = new ClickHouseConnection(builder.ConnectionString);
			connection.Open();
			// The connection is assigned only after Open succeeds, so if Open throws, m_connection
			// stays null and the next call tries again.
			m_connection = connection;
		}

		public override DbParameter CreateParameter(string name, object value) => new ClickHouseDbParameter { ParameterName = name, Value = value ?? DBNull.Value };

		public override DbParameter CreateQueryParameter(string name, object value) => CreateParameter(name, value);

		/// <summary>
		/// The data type is not used; only the name is set, and the value is assigned later.
		/// </summary>
		public override DbParameter CreateTypedParameter(string name, DataType dataType) => new ClickHouseDbParameter { ParameterName = name };

		/// <summary>
		/// Embedded backticks are doubled, so a`b becomes `a``b`.
		/// </summary>
		public override string EscapeIdentifier(string identifier) => "`" + identifier.Replace("`", "``") + "`";

		protected override string GetRowLimitPostfixSql(int maxRows) => $"limit {maxRows}";

		public override string GetParameterSql(string parameterName) => '@' + parameterName;

		public override char ParameterPrefix => '@';

		public override List<ParameterToken> GetParameterTokens(string sql) => ClickHouse_SqlTokenizer.GetParameterTokens(sql);

		public override bool IsReadOnlySelect(string sql, out string reason) => ClickHouse_SqlTokenizer.IsReadOnlySelect(sql, out reason);

		/// <summary>
		/// This always throws, and primaryKeySpecified is never changed.
		/// </summary>
		public override string GetAutoIncrementSpecification(ref bool primaryKeySpecified) =>
			throw new ApplicationException("ClickHouse has no auto-increment columns.");

		/// <summary>
		/// The insert runs and an empty string is returned, because no generated identity is read
		/// back; identityColumn is ignored.
		/// </summary>
		protected override async Task<string> CompleteInsertCommand(DbCommand command, string identityColumn)
		{
			await command.ExecuteNonQueryAsync();
			return string.Empty;
		}

		public override async Task<List<SchemaObject>> GetTables() => await GetSchemaObjects(tables_sql, SchemaObjectType.Table).ConfigureAwait(false);

		public override async Task<List<SchemaObject>> GetViews() => await GetSchemaObjects(views_sql, SchemaObjectType.View).ConfigureAwait(false);

		public override Task<List<ForeignKey>> GetForeignKeys() => Task.FromResult(new List<ForeignKey>());

		public async Task<List<string>> GetDatabaseNames()
		{
			MakeConnection();
			return await ExecuteStringCollectionQuery(m_connection, databases_sql).ConfigureAwait(false);
		}

		/// <summary>
		/// A trivial query proves the connection works. Any failure to connect or to query reaches
		/// the caller as an exception.
		/// </summary>
		public async Task TestConnectionString()
		{
			MakeConnection();
			await ExecuteStringCollectionQuery(m_connection, "select 'a'").ConfigureAwait(false);
		}

		protected override string GetAllPrimaryKeysSql() => all_primarykeys_sql;

		protected override string GetPrimaryKeysSql() => primarykeys_sql;

		protected override string GetAllUniqueConstraintsSql() => no_rows_sql;

		/// <summary>
		/// Builds a map of every non-system table's columns, keyed by "database.table", for example
		/// "sales.orders".
		/// </summary>
		protected override async Task<Dictionary<string, List<Column>>> GetAllTableColumns()
		{
			MakeConnection();
			var tableColumns = new Dictionary<string, List<Column>>();
			await using var command = m_connection.CreateCommand();
			command.CommandText = all_columns_sql;
			await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
			while (await reader.ReadAsync())
			{
				string type = reader.GetString(1);
				string key = reader.GetString(2) + "." + reader.GetString(3);
				if (!tableColumns.ContainsKey(key))
					tableColumns[key] = new List<Column>();
				// The Nullable wrapper is stripped before mapping: "Nullable(" is nine characters
				// long, so "Nullable(Int32)" gives "Int32" and is flagged nullable. The raw type
				// text is still passed along unchanged.
				bool isNullable = type.StartsWith("Nullable(");
				string baseType = isNullable ? type[9..^1] : type;
				tableColumns[key].Add(new Column(reader.GetString(0), MapDataType(baseType), type, isNullable, -1, -1, -1, false));
			}
			return tableColumns;
		}

		/// <summary>
		/// This reads the columns of every table and then picks one. An unknown table gives an
		/// empty list rather than an error.
		/// </summary>
		public async Task<List<Column>> GetTableColumns(string schema, string table)
		{
			var all = await GetAllTableColumns().ConfigureAwait(false);
			return all.TryGetValue(schema + "." + table, out var columns) ? columns : new List<Column>();
		}

		private static DataType MapDataType(string type)
		{
			// The checks run in order because prefixes overlap: "DateTime" also starts with
			// "Date". "DateTime64(3, 'UTC')" has a comma and "DateTime('UTC')" has a parenthesis,
			// so both map to DateTimeTZ, while "DateTime64(3)" falls through to DateTime.
			if (type.StartsWith("DateTime64") && type.Contains(',') || type.StartsWith("DateTime("))
				return DataType.DateTimeTZ;
			if (type.StartsWith("DateTime"))
				return DataType.DateTime;
			if (type.StartsWith("Date"))
				return DataType.Date;
			if (type.StartsWith("Int") || type.StartsWith("UInt"))
				return DataType.Integer;
			if (type.StartsWith("Float") || type.StartsWith("Decimal"))
				return DataType.Real;
			if (type == "Bool")
				return DataType.Bool;
			if (type == "UUID")
				return DataType.Uuid;
			if (type.StartsWith("Enum"))
				return DataType.Enum;
			// LowCardinality maps to Text whatever type it wraps. Types not matched here, such as
			// arrays or maps, become Unknown.
			if (type.StartsWith("String") || type.StartsWith("FixedString") || type.StartsWith("LowCardinality"))
				return DataType.Text;
			return DataType.Unknown;
		}

		protected override string ReverseMapDataType(DataType dataType, long maxLength, int precision, int scale)
		{
			// maxLength is ignored. DateTimeTZ loses its zone and becomes DateTime, precision 18
			// with scale 4 gives "Decimal(18, 4)", and Enum, Text and Unknown all become String.
			return dataType switch
			{
				DataType.Bool => "Bool",
				DataType.Date => "Date",
				DataType.DateTime or DataType.DateTimeTZ => "DateTime",
				DataType.Integer => "Int64",
				DataType.Real => $"Decimal({precision}, {scale})",
				DataType.Uuid => "UUID",
				_ => "String",
			};
		}

		public override object ConvertDateValue(object value, DataType dataType, Column column)
		{
			// A blank or whitespace-only string stands for no date and becomes null. Other values
			// are converted with the invariant culture; dataType and column are not used.
			if (value is string s && string.IsNullOrWhiteSpace(s))
				return null;
			return Convert.ToDateTime(value, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// For example, ("a", "b") gives "concat(a, b)", and no items give an empty string.
		/// </summary>
		public string Concat(params string[] items) => items.Length == 0 ? string.Empty : "concat(" + string.Join(", ", items) + ")";

		/// <summary>
		/// The time of day is dropped, because only the date part is formatted.
		/// </summary>
		public string DateLiteral(DateTime date) => $"toDate('{date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}')";

		/// <summary>
		/// An offset of -7 gives addDays(today(), -7).
		/// </summary>
		public string GetRelativeDateSql(int offset) => $"addDays(today(), {offset})";

		public string GetBooleanClauseSql(string operand, bool flag) => flag ? operand : "not " + operand;

		/// <summary>
		/// Any function outside these five throws.
		/// </summary>
		public string GetFunctionSql(CriterionFunction function, string fieldAlias)
		{
			return function switch
			{
				CriterionFunction.None => fieldAlias,
				CriterionFunction.Date => "toDate(" + fieldAlias + ")",
				CriterionFunction.Month => "toMonth(" + fieldAlias + ")",
				CriterionFunction.Quarter => "toQuarter(" + fieldAlias + ")",
				CriterionFunction.Year => "toYear(" + fieldAlias + ")",
				_ => throw new ApplicationException("unknown function: " + function),
			};
		}

		public string GetRdbmsName() => "ClickHouse";

		protected override string GetRdbmsVersionSql() => "select version()";
	}
}
