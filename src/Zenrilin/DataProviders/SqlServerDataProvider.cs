/*
 * Implements the SQL Server side of DataProvider. MakeConnection creates the shared m_connection
 * once and reopens it when it is closed, and GetAllTableColumns reads through m_connection
 * directly, so it relies on MakeConnection having run first. Parameter creation and the '@'
 * placeholder syntax are handed to SqlClientUtils, while GetParameterTokens scans SQL text for the
 * same '@' names. The remaining members either return SQL Server catalog queries over the sys
 * views, map DataType values to column types and size suffixes, or build DDL and insert batches
 * for the base class to execute.
 */
using Microsoft.Data.SqlClient;
using System.Text;
using System.Data;
using System.Collections.Generic;
using Zenrilin.Specification;
using System;
using System.Data.Common;
using System.Threading.Tasks;

namespace Zenrilin.DataProviders
{
    public sealed partial class SqlServerDataProvider : DataProvider
    {
        /// <summary>
        /// Creates the SqlConnection only when m_connection is null and opens it whenever its state
        /// is Closed, so repeated calls reuse one connection object.
        /// </summary>
        protected override void MakeConnection()
        {
            if (m_connection == null)
            {
                // The connection string is built from the m_credentials fields with SQL Server
                // login authentication (User ID and Password), Encrypt=False and
                // TrustServerCertificate=True.
                m_connection = new SqlConnection("Server=" + m_credentials.Server
                            + ";Database=" + m_credentials.Database
                            + ";User ID=" + m_credentials.User
                            + ";Password=" + m_credentials.Password
                            + ";Encrypt=False;"
                            + "TrustServerCertificate=True;");
            }

            // Only the Closed state triggers Open, because calling Open on a connection that is
            // already open throws InvalidOperationException.
            if (m_connection.State == ConnectionState.Closed)
            {
                m_connection.Open();
            }
        }

        public override char ParameterPrefix => '@';

        public override string EscapeIdentifier(string identifier)
        {
            // Wraps the whole string in brackets, so Orders becomes [Orders], but dbo.Orders
            // becomes the single name [dbo.Orders] rather than a two-part name.
            return '[' + identifier + ']';
        }

        public override object CreateParameter(string name, object value)
        {
            // SqlParameter infers the database type from the runtime type of value.
            return SqlClientUtils.CreateParameter(name, value);
        }

        /// <summary>
        /// Unlike CreateParameter, the type is always NVarChar, taken from DataType.Text, whatever
        /// the runtime type of value is.
        /// </summary>
        public override object CreateQueryParameter(string name, object value)
        {
            var parameter = SqlClientUtils.CreateTypedParameter(name, DataType.Text);
            parameter.Value = value;
            return parameter;
        }

        public override DbParameter CreateTypedParameter(string name, DataType dataType)
        {
            return SqlClientUtils.CreateTypedParameter(name, dataType);
        }

        public override string GetParameterSql(string name)
        {
            return SqlClientUtils.ParameterSql(name);
        }

        public override List<ParameterToken> GetParameterTokens(string sql)
        {
            var tokens = new List<ParameterToken>();
            var position = 0;
            var length = sql.Length;
            while (position < length)
            {
                // IndexOf returns -1 when no '@' remains, which ends the loop through the else
                // branch.
                var startIndex = sql.IndexOf('@', position);
                if (startIndex >= 0)
                {
                    var endIndex = startIndex + 1;
                    while (endIndex < length)
                    {
                        var ch = sql[endIndex];
                        // Only ASCII letters, digits, '_', '$' and '#' continue a name, so any
                        // other character, including a second '@' or a non-ASCII letter, ends the
                        // token.
                        if ((ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') || ch == '_' || (ch >= '0' && ch <= '9') || ch == '$' || ch == '#')
                            ++endIndex;
                        else
                            break;
                    }
                    // A bare '@' leaves endIndex at startIndex + 1 and produces no token.
                    if (endIndex > startIndex + 1)
                    {
                        var tokenString = sql.Substring(startIndex, endIndex - startIndex);
                        var token = new ParameterToken(tokenString, startIndex);
                        tokens.Add(token);
                    }
                    // endIndex is always past the '@' just found, so position strictly increases
                    // and the loop terminates.
                    position = endIndex;
                }
                else
                    break;
            }
            return tokens;
        }

        protected override string GetRowLimitPrefixSql(int maxRows)
        {
            // For maxRows 10 this returns "top 10".
            return "top " + maxRows.ToString();
        }

        /// <summary>
        /// Returns the size suffix for a column type. Text is always "(4000)", Number and Integer
        /// take the "(precision,scale)" form, so precision "10" with scale 2 gives "(10,2)", and
        /// Date, Boolean and UniqueIdentifier get no suffix.
        /// </summary>
        private static string LimitsString(Specification.DataType dataType, string precision, int scale, bool sqlServer2005) {
			switch ( dataType )
			{
				case DataType.Text:
					return "(4000)";

				case DataType.Date:
					return "";

				case DataType.Boolean:
					return "";
				
				case DataType.Number:
				case DataType.Integer:
					return '(' + precision + ',' + scale.ToString() + ')';

				case DataType.UniqueIdentifier:
					return "";

				default:
					throw new System.ApplicationException( "Invalid DataType." );
			}		
		}
	
		/// <summary>
		/// Groups column metadata by a "schema.table" key, for example "dbo.Orders", creating each
		/// list the first time its key appears. Columns are added in the order the reader returns
		/// them.
		/// </summary>
		protected override async Task<Dictionary<string, List<Specification.Column>>> GetAllTableColumns()
		{
			string sql =   "SELECT \n" +
						   "    SCHEMA_NAME(tab.schema_id) AS [schema_name],OBJECT_NAME(c.[object_id]) AS [table_name],c.[name] AS [column_name],tp.[name] AS[system_type_name], \n" +
						   "    c.[max_length],CONVERT(sysname,c.[is_nullable]) AS [is_nullable],c.[is_identity],c.[precision], c.[scale] \n" +
                           "FROM \n" +
						   "    sys.columns c \n"+
						   "    INNER JOIN sys.types tp ON c.system_type_id = tp.system_type_id \n"+
						   "    INNER JOIN sys.tables tab ON c.[object_id] = tab.[object_id] \n"+
						   "WHERE tp.[name] not in('sql_variant', 'varbinary', 'timestamp') \n"+
						   "union all \n"+
						   "SELECT \n"+
						   "    SCHEMA_NAME(tab.schema_id) AS [schema_name],OBJECT_NAME(c.[object_id]) AS [table_name],c.[name] AS [column_name],tp.[name] AS[system_type_name], \n"+
						   "    c.[max_length],CONVERT(sysname,c.[is_nullable]) AS [is_nullable],c.[is_identity],c.[precision], c.[scale] \n"+
						   "FROM \n"+
						   "    sys.columns c \n"+
						   "    INNER JOIN sys.types tp ON c.system_type_id = tp.system_type_id \n"+
						   "    INNER JOIN sys.tables tab ON c.[object_id] = tab.[object_id] \n"+
						   "WHERE tp.[name] and tab.type = 'U' ORDER BY tab.[name]";
		            
			
			var tableColumns = new Dictionary<string, List<Specification.Column>>();
			using (var command = m_connection.CreateCommand())
            {
                command.CommandText = sql;
                using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    while (reader.Read())
                    {
                        string schema = reader.GetString(0);
                        string table = reader.GetString(1);
                        string column = reader.GetString(2);
                        // The type name and max_length go to DataTypeFrom. max_length is a
                        // smallint in sys.columns, hence GetInt16, and it is also stored on the
                        // Column.
                        Specification.DataType dataType = DataTypeFrom(reader.GetString(3), reader.GetInt16(4));
                        // The query converts is_nullable to sysname, so the bit arrives as text
                        // and "1" means nullable.
                        bool isNullable = reader.GetString(5) == "1";
                        string tableKey = schema + '.' + table;
                        if (!tableColumns.ContainsKey(tableKey))
						{
                            tableColumns[tableKey] = new List<Specification.Column>();
						}                       
                        // Ordinals 7 and 8 are the tinyint precision and scale, read with GetByte,
                        // and ordinal 6 is is_identity.
                        tableColumns[tableKey].Add(new Specification.Column(column, dataType, reader.GetInt16(4), reader.GetByte(7), reader.GetByte(8), isNullable, reader.GetBoolean(6)));
                    }
                    await reader.CloseAsync().ConfigureAwait(false);
                }
            }
            return tableColumns;
        }

        protected override string GetPrimaryKeysSql()
        {
            // The caller must bind @schema and @tablename. object_id resolves their dotted
            // concatenation, and index_column_id orders the columns of a composite key.
            var query = "select kc.name  pk_name, col_name( ic.object_id, ic.column_id ) column_name from  sys.key_constraints kc " +
                           "inner join sys.tables t on kc.parent_object_id = t.object_id and kc.type = 'PK' " +
                           "join sys.indexes i on kc.parent_object_id = i.object_id and kc.unique_index_id = i.index_id " +
                           "join sys.index_columns ic on i.object_id = ic.object_id and i.index_id = ic.index_id " +
                           "join sys.columns c on c.object_id = ic.object_id and c.column_id = ic.column_id " +
                           "where t.object_id = object_id( @schema + '.' + @tablename ) " +
                           "order by index_column_id";
            return query;
        }

        protected override string GetAllPrimaryKeysSql()
        {
            // Returns one row per primary key column across all tables. There is no ORDER BY, so
            // the row order is not defined.
            var query = "select tab.[name] as table_name,s.name as schema_name, col.name as column_name " +
                "from sys.tables tab " +
                "inner join sys.schemas s on s.schema_id=tab.schema_id " +
                "inner join sys.indexes pk on tab.object_id = pk.object_id and pk.is_primary_key = 1 " +
                "inner join sys.index_columns ic on ic.object_id = pk.object_id and ic.index_id = pk.index_id " +
                "inner join sys.columns col on pk.object_id = col.object_id and col.column_id = ic.column_id ";
            return query;
        }

        protected override string GetAllUniqueConstraintsSql()
        {
            // Selects unique indexes that are not primary keys, one row per column. key_ordinal
            // gives each column's position within its constraint, and the rows are sorted by table
            // name and then index name.
            var query =
                "SELECT SCHEMA_NAME(t.schema_id) as schema_name, t.name AS table_name, COL_NAME(ic.object_id, ic.column_id) AS column_name, ic.key_ordinal, i.name AS constraint_name " +
                "FROM sys.tables t " +
                "JOIN sys.indexes i ON t.object_id = i.object_id " +
                "JOIN sys.index_columns ic ON i.object_id = ic.object_id AND i.index_id = ic.index_id " +
                "WHERE i.is_unique = 1 and i.is_primary_key = 0 " +
                "ORDER BY t.name, i.name";
            return query;
        }

        protected override string GetRdbmsVersionSql()
        {
            return "select @@version";
        }

        public override async Task<List<SchemaObject>> GetTables()
        {
            // The names come back already bracketed, for example [dbo] and [Orders].
            var query = "select '[' + s.name + ']' as schema_name, '[' + o.name + ']' as table_name from sysobjects o, sys.schemas s where s.schema_id = o.uid and type='U'";
            return await GetSchemaObjects(query, SchemaObjectType.Table).ConfigureAwait(false);
        }

        public override async Task<List<SchemaObject>> GetViews()
        {
            var query = "select '[' + s.name + ']' as schema_name, '[' + o.name + ']' as view_name from sysobjects o, sys.schemas s where s.schema_id = o.uid and type='V'";
            return await GetSchemaObjects(query, SchemaObjectType.View).ConfigureAwait(false);
        }

        public override async Task<List<Specification.ForeignKey>> GetForeignKeys()
        {
            // Returns one row per foreign key column. Sorting by constraint name and then
            // constraint_column_id keeps the columns of a multi-column key adjacent and in key
            // order.
            var query = "select tp.name as top_level_schema, pts.name as parent_table_schema, pt.name as parent_table_name, pc.name as parent_column_name, rts.name as referenced_table_schema, rt.name as referenced_table_name, rc.name as referenced_column_name " +
                        "from sys.foreign_keys fk " +
                        "join sys.foreign_key_columns fkc on fkc.constraint_object_id = fk.object_id " +
                        "join sys.columns pc on pc.object_id = fkc.parent_object_id and pc.column_id = fkc.parent_column_id " +
                        "join sys.tables pt on pt.object_id = fk.parent_object_id " +
                        "join sys.columns rc on rc.object_id = fkc.referenced_object_id and rc.column_id = fkc.referenced_column_id " +
                        "join sys.tables rt on rt.object_id = fk.referenced_object_id " +
                        "join sys.schemas pts on pts.schema_id = pt.schema_id " +
                        "join sys.schemas rts on rts.schema_id = rt.schema_id " +
                        "join sys.schemas tp on tp.schema_id = fk.schema_id " +
                        "order by tp.name, pts.name, pt.name, fk.name, fkc.constraint_column_id";
            return await GetForeignKeys(query).ConfigureAwait(false);
        }

        /// <summary>
        /// Always sets the ref flag to true and returns an int identity column, which SQL Server
        /// seeds at 1 with increment 1.
        /// </summary>
        public override string GetAutoIncrementSpecification(ref bool primaryKeySpecified)
        {
            primaryKeySpecified = true;
            return "int not null identity";
        }

        public override string GetDateParameterSql(string parameterName) {
            // In SQL server, the resulting parameter string depends on the type of the parameter.
            // Date parameters require a cast to a fixed-length type, because for some inexplicable reason it's varchar(n) not nvarchar(n).
            // Other parameter types don't require a cast.
            return "cast(" + GetParameterSql(parameterName) + " as datetime)";
        }

        public override string GetBooleanParameterSql(string parameterName) {
            // For parameter flag this yields "cast(@flag as bit)".
            return "cast(" + GetParameterSql(parameterName) + " as bit)";
        }

        /// <summary>
        /// Text lengths from 1 to 4000 are kept, so 255 gives nvarchar(255). A length of 0, a
        /// negative length or 5000 all give nvarchar(max).
        /// </summary>
        protected override string ReverseMapDataType(DataType dataType, long maxLength, int precision, int scale) {
			switch ( dataType )
			{
				case DataType.Date:
                    return "datetime";

                case DataType.Boolean:
                    return "bit";

                case DataType.Integer:
                    return "int";

                case DataType.Number:
                    return "float";

                case DataType.Text:
                    // 4k is the max size for a SQL server nvarchar column without special hackings to store it out-of-row.
                    if (maxLength > 0 && maxLength <= 4000)
                    {
                        return "nvarchar(" + maxLength + ')';
                    }
                    else
                    {
                        return "nvarchar(max)";
                    }

				case DataType.UniqueIdentifier:
					return "uniqueidentifier";

				default:
					throw new ApplicationException( "Invalid DataType." );
			}		
        }

		/// <summary>
		/// When an identity column is given, the insert is placed between IDENTITY_INSERT on and
		/// off statements in the same batch. The result is the first column of the first row as a
		/// string.
		/// </summary>
		protected override async Task<string> CompleteInsertCommand(DbCommand command, string identityColumn)
		{
            // Specify the IDENTITY_INSERT option if the identity column has been provided
            if (!string.IsNullOrEmpty(identityColumn)) {
                command.CommandText = "set IDENTITY_INSERT " + EscapeIdentifier(identityColumn) + " on; " + command.CommandText +
                    "; set IDENTITY_INSERT " + EscapeIdentifier(identityColumn) + " off";
            }

            // A null result, such as no rows, becomes "", and DBNull.Value also converts to "".
            string insertedId = ((await command.ExecuteScalarAsync()) ?? "").ToString();
            return insertedId;
		}

        protected override string GetResizeColumnSql(SchemaObject table, string columnName, int newLength)
        {
            // Changes the column to nvarchar with the new length, so newLength 100 gives
            // nvarchar(100). The schema and column are bracketed here, while ObjectName is
            // inserted as given.
            return string.Format("alter table [{0}].{1} alter column [{2}] nvarchar({3});",
                                 table.Schema, table.ObjectName, columnName, newLength);
        }

        protected override string GetDropForeignKeyConstraintSql(string schema, string table, string constraint)
        {
            // SqlUtils.SafeAppend receives this provider for the table and constraint names, and
            // the result has the form "alter table <table> drop constraint <constraint>".
            var sql = new StringBuilder("alter table ");
            SqlUtils.SafeAppend(sql, table, this);
            sql.Append(" drop constraint ");
            SqlUtils.SafeAppend(sql, constraint, this);
            return sql.ToString();
        }
    }
}
