using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;
using System.Threading.Tasks;
using Zenrilin.Specification;

namespace Zenrilin.DataProviders
{
 public class SqliteProvider : DataProvider
 {
  /// <summary>
  /// Lists user tables; the schema column is the constant 'main' because SQLite has no schema names
  /// for the caller to pick.
  /// </summary>
  public const String tables_sql =
   "SELECT 'main' as table_schema, name as table_name\r\n" +
   "FROM sqlite_master\r\n" +
   "WHERE type='table'\r\n" +
   "AND name NOT LIKE 'sqlite_%'";

  public const String views_sql =
   "SELECT 'main' as table_schema, name as table_name\r\n" +
   "FROM sqlite_master\r\n" +
   "WHERE type='view'\r\n" +
   "AND name NOT LIKE 'sqlite_%'";

  public const String all_columns_sql =
   "SELECT\r\n" +
   "    p.name as column_name,\r\n" +
   "    p.type as data_type,\r\n" +
   "    p.[notnull] as is_nullable,\r\n" +
   "    p.pk as is_primary_key,\r\n" +
   "    m.name as table_name\r\n" +
   "FROM sqlite_master m,\r\n" +
   "     pragma_table_info(m.name) p\r\n" +
   "WHERE m.type='table'\r\n" +
   "AND m.name NOT LIKE 'sqlite_%'";

  /// <summary>
  /// The {0} placeholder is filled by GetColumnsSql and GetTablePrimaryKeyColumns with the table
  /// name passed through EscapeIdentifier.
  /// </summary>
  public const String columns_sql =
   "SELECT p.name as column_name, p.type as data_type, p.[notnull] as is_nullable, p.pk as is_primary_key FROM pragma_table_info({0}) p";

  public const String links_sql =
   "SELECT\r\n" +
   "    fk.id as constraint_name,\r\n" +
   "    'main' as table_schema,\r\n" +
   "    m.name as table_name,\r\n" +
   "    fk.'from' as column_name,\r\n" +
   "    'main' as referenced_table_schema,\r\n" +
   "    fk.'table' as referenced_table_name,\r\n" +
   "    fk.'to' as referenced_column_name\r\n" +
   "FROM sqlite_master m\r\n" +
   "JOIN pragma_foreign_key_list(m.name) fk\r\n" +
   "WHERE m.type='table'\r\n" +
   "AND m.name NOT LIKE 'sqlite_%'";

  public const String all_primarykeys_sql =
   "SELECT\r\n" +
   "    p.name as column_name,\r\n" +
   "    'main' as table_schema,\r\n" +
   "    m.name as table_name\r\n" +
   "FROM sqlite_master m\r\n" +
   "JOIN pragma_table_info(m.name) p\r\n" +
   "WHERE m.type='table'\r\n" +
   "AND p.pk > 0\r\n" +
   "AND m.name NOT LIKE 'sqlite_%'";
  public const String primarykeys_sql =
   "SELECT name as column_name FROM pragma_table_info({0}) WHERE pk > 0";

  /// <summary>
  /// Keeps only indexes flagged unique and orders rows by table, index and position, so the columns
  /// of a multi-column constraint arrive together in key order.
  /// </summary>
  public const String all_unique_constraints_sql =
   "WITH index_columns AS (\r\n" +
   "    SELECT\r\n" +
   "        m.name AS table_name,\r\n" +
   "        il.name AS index_name,\r\n" +
   "        il.[unique] AS is_unique,\r\n" +
   "        ii.name AS column_name,\r\n" +
   "        ii.seqno AS column_position\r\n" +
   "    FROM sqlite_master m\r\n" +
   "    JOIN pragma_index_list(m.name) il\r\n" +
   "    JOIN pragma_index_info(il.name) ii\r\n" +
   "    WHERE m.type = 'table'\r\n" +
   "      AND m.name NOT LIKE 'sqlite_%'\r\n" +
   ")\r\n" +
   "SELECT\r\n" +
   "    'main' AS table_schema,\r\n" +
   "    table_name,\r\n" +
   "    column_name,\r\n" +
   "    index_name AS constraint_name\r\n" +
   "FROM index_columns\r\n" +
   "WHERE is_unique = 1\r\n" +
   "ORDER BY\r\n" +
   "    table_name,\r\n" +
   "    constraint_name,\r\n" +
   "    column_position\r\n";

  /// <summary>
  /// Set only through the write-only ConnectionString property and read once, when MakeConnection
  /// creates the connection.
  /// </summary>
  private string m_connectionString;

  public SqliteProvider()
        : base()
  {
  }

  public override void Dispose()
  {
   base.Dispose();
  }

  /// <summary>
  /// Changing this after a connection exists has no effect on the open connection, because
  /// MakeConnection returns early when m_connection is set.
  /// </summary>
  public String ConnectionString
  {
   set { m_connectionString = value; }
  }

  public override bool SupportsSchemaOnly
  {
   get { return false; }
  }

  public override bool SupportsOverwritePrevention
  {
   get { return false; }
  }

  /// <summary>
  /// required overrides
  /// </summary>
  protected override void MakeConnection()
  {
   // Reuses the open connection, so repeated calls from each reader cost nothing after the first.
   if (m_connection != null)
    return;

   // Passing the string through the builder and back normalises it before it is assigned to the
   // connection.
   var builder = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder(m_connectionString);
   m_connection = new Microsoft.Data.Sqlite.SqliteConnection();
   m_connection.ConnectionString = builder.ConnectionString;
   m_connection.Open();
   var ignore = m_connection.ServerVersion; // Just to make an error if the connection fails
  }

  /// <summary>
  /// Joins SQL expressions with SQLite's || string operator, e.g. ("a", "b", "c") gives "a || b ||
  /// c"; no items gives an empty string.
  /// </summary>
  public string Concat(params string[] items)
  {
   if (items.Length == 0)
    return String.Empty;

   StringBuilder sb = new StringBuilder();
   for (Int32 i = 0; i < items.Length; i++)
   {
    if (i != 0)
     sb.Append(" || ");
    sb.Append(items[i]);
   }
   return sb.ToString();
  }

  /// <summary>
  /// required overrides
  /// </summary>
  public override DbParameter CreateParameter(
   String name, Object value)
  {
   return new Microsoft.Data.Sqlite.SqliteParameter(name, value);
  }

  /// <summary>
  /// Both factories keep the name exactly as given, unlike CreateTypedParameter, which adds the @
  /// prefix.
  /// </summary>
  public override DbParameter CreateQueryParameter(
   String name, Object value)
  {
   return new Microsoft.Data.Sqlite.SqliteParameter(name, value);
  }

  /// <summary>
  /// Any DataType not listed, DataType.DateTime included, keeps the DbType.String default; Decimal
  /// maps to Double because SQLite stores floating values as REAL.
  /// </summary>
  public override DbParameter CreateTypedParameter(String name, DataType dataType)
  {
   DbType type = DbType.String;

   switch (dataType)
   {
    case DataType.Boolean:
     type = DbType.Boolean;
     break;
    case DataType.Integer:
     type = DbType.Int64;
     break;
    case DataType.Decimal:
     type = DbType.Double;
     break;
    case DataType.Date:
     type = DbType.DateTime;
     break;
    case DataType.Text:
     type = DbType.String;
     break;
    case DataType.Character:
     type = DbType.String;
     break;
   }

   var parameter = new Microsoft.Data.Sqlite.SqliteParameter();
   // The name gets the @ prefix from GetParameterSql, so callers pass the bare name.
   parameter.ParameterName = GetParameterSql(name);
   parameter.DbType = type;
   return parameter;
  }

  public String DateLiteral(DateTime date)
  {
   return String.Format("'{0}'", date.ToString("yyyy-MM-dd"));
  }

  /// <summary>
  /// Doubles embedded single quotes, e.g. it's becomes 'it''s'.
  /// </summary>
  public override string StringLiteral(string value)
  {
   return "'" + value.Replace("'", "''") + "'";
  }

  public override string EscapeIdentifier(string identifier)
  {
   // Doubles embedded double quotes, e.g. my"tab becomes "my""tab".
   return "\"" + identifier.Replace("\"", "\"\"") + "\"";
  }

  protected override string GetRowLimitPostfixSql(int maxRows)
  {
   // Appended after the query, e.g. maxRows 10 gives "limit 10".
   return $"limit {maxRows}";
  }

  /// <summary>
  /// Returns dates as text, because values are written in a fixed text form: date only for
  /// DataType.Date, otherwise date and time with milliseconds.
  /// </summary>
  public override object ConvertDateValue(
   Object value, DataType dataType, Column column)
  {
   // change empty string to null
   if (value is String stringValue
       && String.IsNullOrWhiteSpace(stringValue))
   {
    return null;
   }

   String format = dataType == DataType.Date
       ? "yyyy-MM-dd"
       : "yyyy-MM-dd HH:mm:ss.fff";

   if (value is DateTime dateTime)
   {
    return dateTime.ToString(format);
   }

   // Non-DateTime values such as strings are parsed with Convert.ToDateTime, which throws when the
   // text is not a date.
   var parseAbleDate = Convert.ToDateTime(value);
   return parseAbleDate.ToString(format);
  }

/// <summary>
/// Wraps a column expression in SQLite date functions and casts month-based parts to integers so
/// they compare as numbers.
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
            return "cast(strftime('%m', " + fieldAlias + ") as integer)";
        case CriterionFunction.Quarter:
            // strftime returns the month as text, SQLite converts it to a number, and integer
            // division groups the months: month 5 gives (5 + 2) / 3 = 2, month 12 gives 14 / 3 =
            // 4.
            return "cast((strftime('%m', " + fieldAlias + ") + 2) / 3 as integer)";
        case CriterionFunction.Year:
            return "cast(strftime('%Y', " + fieldAlias + ") as integer)";
        default:
            throw new ApplicationException("unknown function: " + function.ToString());
    }
}

  public override string GetParameterSql(String parameterName)
  {
   return "@" + parameterName;
  }

  public override string GetBooleanParameterSql(String parameterName)
  {
   return GetParameterSql(parameterName);
  }

  public override char ParameterPrefix
  {
   get
   {
    //return parameters identification
    return '@';
   }
  }

  public override List<ParameterToken> GetParameterTokens(string sql)
  {
   return Sqlite_SqlTokenizer.GetParameterTokens(sql);
  }

  /// <summary>
  /// The offset is counted in days from today, e.g. -7 gives date('now', '-7 days').
  /// </summary>
  public String GetRelativeDateSql(Int32 offset)
  {
   return "date('now', '" + offset.ToString() + " days')";
  }

  /// <summary>
  /// A false flag negates the operand, e.g. ("active", false) gives "not active".
  /// </summary>
  public String GetBooleanClauseSql(String operand, Boolean flag)
  {
   return flag
       ? operand
       : "not " + operand;
  }

  /// <summary>
  /// Sets the flag to true because the returned column text already declares the primary key
  /// itself.
  /// </summary>
  public override string GetAutoIncrementSpecification(
   ref Boolean primaryKeySpecified)
  {
   primaryKeySpecified = true;
   return "integer primary key autoincrement";
  }

  /// <summary>
  /// Runs the insert and requires exactly one affected row, otherwise it throws.
  /// </summary>
  protected override async Task<string> CompleteInsertCommand(
      DbCommand command, string identityColumn)
  {
    // get back the inserted record ID, if possible
    var rowsAffected = await command.ExecuteNonQueryAsync();
    if (rowsAffected != 1)
    {
        throw new ApplicationException("Failed to insert record.");
    }

    if (string.IsNullOrEmpty(identityColumn))
    {
        return string.Empty;
    }

    // last_insert_rowid is per connection, so it must run on the same m_connection that ran the
    // insert; the rowid is returned as text.
    var id = await ExecuteScalarQuery(m_connection, "SELECT last_insert_rowid()");
    return id != null ? id.ToString() : string.Empty;
  }

  protected override string GetDropForeignKeyConstraintSql(
      string schema, string table, string constraint)
  {
    // SQLite does not support ALTER TABLE DROP CONSTRAINT for foreign keys directly
    // You might need to recreate the table without the constraint if necessary
    throw new NotSupportedException("SQLite does not support dropping foreign key constraints directly. Consider recreating the table without the constraint.");
  }

  public override Task AddRelationship(
      string schema, string table, string column,
      string foreignSchema, string foreignTable, string foreignColumn)
  {
    // SQLite does not support ALTER TABLE ADD CONSTRAINT for foreign keys
    // You would need to recreate the table with the constraint
    throw new NotSupportedException("SQLite does not support adding foreign key constraints to an existing table. Consider recreating the table with the constraint.");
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

  public Task<List<string>> GetDatabaseNames()
  {
    // SQLite does not have multiple databases like SQL Server
    return Task.FromResult(new List<string> { "main" });
  }

  /// <summary>
  /// Runs a trivial select; any failure while connecting or querying propagates as an exception.
  /// </summary>
  public async Task TestConnectionString()
  {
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
  /// The schema argument is ignored; only the table name is used.
  /// </summary>
  public override async Task<List<string>> GetTablePrimaryKeyColumns(string schema, string table)
  {
    MakeConnection();
    using var command = m_connection.CreateCommand();
    command.CommandText = String.Format(GetPrimaryKeysSql(), EscapeIdentifier(table));
    using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
    var primaryKeyColumns = new List<string>();
    while (reader.Read())
    {
        var column_name = reader.GetString(0);
        primaryKeyColumns.Add(column_name);
    }
    
    await reader.CloseAsync().ConfigureAwait(false);
    return primaryKeyColumns;
  }

  protected override string GetAllUniqueConstraintsSql()
  {
    return all_unique_constraints_sql;
  }

 /// <summary>
 /// Groups all user-table columns into lists keyed "main.&lt;table&gt;", so callers can look up a
 /// table's columns without one query per table.
 /// </summary>
 protected override async Task<Dictionary<string, List<Column>>> GetAllTableColumns()
 {
  MakeConnection();
  using var command = m_connection.CreateCommand();
  command.CommandText = GetAllColumnsSql();
  
  using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
  
  var tableColumns = new Dictionary<string, List<Column>>();
  
  while (reader.Read())
  {
   var column_name = reader.GetString(0);
   var data_type = reader.GetString(1);
   // notnull is 0 when NULL is allowed, so 0 means nullable.
   var nullable = reader.GetInt32(2) == 0;
   var maxLength = (long)-1;
   var precision = -1;
   var scale = -1;
   // Marks a column as identity only when it is in the primary key and its declared type is
   // exactly INTEGER, ignoring case, which is the rowid-alias form; a BIGINT key is not marked.
   var isIdentity = reader.GetInt32(3) > 0 && reader.GetString(1).Equals("INTEGER", StringComparison.OrdinalIgnoreCase);
   var table_name = reader.GetString(4);
   
   var key = $"main.{table_name}";
   
   var dataType = MapDataType(data_type);
   
   if (!tableColumns.ContainsKey(key))
   {
    tableColumns[key] = new List<Column>();
   }
   
   tableColumns[key].Add(
    new Column(column_name, dataType, data_type, 
      nullable, maxLength, precision, scale, isIdentity));
  }
  
  await reader.CloseAsync().ConfigureAwait(false);
  return tableColumns;
 }

 /// <summary>
 /// Reads the same fields as GetAllTableColumns for one table; the schema argument is ignored.
 /// </summary>
 public virtual async Task<List<Column>> GetTableColumns(string schema, string table)
 {
  MakeConnection();
  using var command = m_connection.CreateCommand();
  command.CommandText = GetColumnsSql(table);
  
  using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
  
  var columns = new List<Column>();
  while (reader.Read())
  {
   var column_name = reader.GetString(0);
   var data_type = reader.GetString(1);
   var nullable = reader.GetInt32(2) == 0;
   var maxLength = (long)-1;
   var precision = -1;
   var scale = -1;
   var isIdentity = reader.GetInt32(3) > 0 && reader.GetString(1).Equals("INTEGER", StringComparison.OrdinalIgnoreCase);
   
   var dataType = MapDataType(data_type);
   
   columns.Add(new Column(column_name, dataType, data_type, nullable, maxLength, 
      precision, scale, isIdentity));
  }

  await reader.CloseAsync().ConfigureAwait(false);
  return columns;
 }

  /// <summary>
  /// Matches substrings of the upper-cased declared type in order, so the first match wins:
  /// "BIGINT" gives Integer, "VARCHAR(20)" gives Text and "DECIMAL(10,2)" gives Decimal. Only the
  /// exact types DATE and DATETIME map to date types. Anything unmatched, such as "TIMESTAMP" or an
  /// empty declared type, falls back to Character, as BLOB does.
  /// </summary>
  private DataType MapDataType(string dataTypeStr)
  {
    string type = dataTypeStr.ToUpper();
    
    // SQLite's type affinity rules
    if (type.Contains("INT")) return DataType.Integer;
    
    if (type.Contains("CHAR") || type.Contains("CLOB") || type.Contains("TEXT")) return DataType.Text;
    
    if (type.Contains("BLOB")) return DataType.Character;
    
    if (type.Contains("REAL") || type.Contains("FLOA") || 
        type.Contains("DOUB") || type.Contains("DEC")) 
        return DataType.Decimal;
        
    if (type == "DATETIME") return DataType.DateTime;
    if (type == "DATE") return DataType.Date;
    
    if (type.Contains("BOOL")) return DataType.Boolean;
    
    if (type.Contains("NUM")) return DataType.Decimal;
    
    return DataType.Character;
  }

  /// <summary>
  /// Length, precision and scale are ignored. Character has no case of its own and becomes TEXT, so
  /// a BLOB column read through MapDataType maps back to TEXT.
  /// </summary>
  protected override string ReverseMapDataType(
      DataType dataType, long maxLength, 
      int precision, int scale)
  {
      // For SQLite, we will map back to the most appropriate type
      switch (dataType)
      {
          case DataType.Boolean:
              return "BOOLEAN";
          case DataType.Date:
              return "DATE";
          case DataType.DateTime:
              return "DATETIME";
          case DataType.Integer:
              return "INTEGER";
          case DataType.Decimal:
              return "REAL";
          case DataType.Text:
          default:
              return "TEXT";
      }
  }

    public string GetRdbmsName()
  {
    return "SQLite";
  }

  protected override string GetRdbmsVersionSql()
  {
    return "select sqlite_version()";
  }
 }
}
