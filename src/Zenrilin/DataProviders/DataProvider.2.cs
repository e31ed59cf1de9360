/*
 * Serves as the common base for database providers. It builds SQL text to read, insert, update and
 * delete records, to create, alter and drop tables, and to script DDL, while subclasses supply
 * each dialect's pieces: identifier escaping, parameter syntax, catalog queries and type mapping.
 * Nearly every public operation calls MakeConnection and then runs a command on the single
 * m_connection field, so one instance works through one connection until CloseConnection or
 * Dispose. Values reach the database through parameters whose names (field{row}_{col}, pk{i},
 * old{i}, param{i}) are written into the SQL by one method and looked up again by the method that
 * executes it, so both sides must build the same names. Incoming values go through ConvertValue,
 * which turns strings, booleans and dates into types the driver accepts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Zenrilin.Models;
using Zenrilin.Specification;

namespace Zenrilin.DataProviders
{
    /// <summary>
    /// Subclasses fill in the abstract dialect hooks. The concrete methods below only join those
    /// hooks into statements and run them, and they do not know which database is behind
    /// m_connection.
    /// </summary>
    public abstract class DataProvider : IEscapeIdentifier
    {
        /// <summary>
        /// Set only through the write-only Credentials property. Nothing in this class reads it.
        /// </summary>
        protected Credentials m_credentials;
        /// <summary>
        /// Shared by every command this class creates. It is null before the first MakeConnection
        /// call and after CloseConnection.
        /// </summary>
        protected DbConnection m_connection;

        /// <summary>
        /// Must return a query with a single scalar result. GetRdbmsVersion turns that result into
        /// a string.
        /// </summary>
        protected abstract string GetRdbmsVersionSql();
        protected abstract void MakeConnection();

        public abstract char ParameterPrefix { get; }
        public abstract string EscapeIdentifier(string identifier);
        public abstract object CreateParameter(string name, object value);
        public abstract object CreateQueryParameter(string name, object value);
        /// <summary>
        /// Creates a parameter whose type is set from DataType but whose value is not. Insert and
        /// update code adds these first and assigns values afterwards, looking each one up by its
        /// SQL name.
        /// </summary>
        public abstract DbParameter CreateTypedParameter(string name, DataType dataType);
        public abstract string GetParameterSql(string name);
        /// <summary>
        /// Each token's Index must point at the prefix character of the parameter reference in the
        /// SQL. InsertMultiValuedParametersIntoQuery replaces ParameterPrefix plus the name
        /// starting at that index.
        /// </summary>
        public abstract List<ParameterToken> GetParameterTokens(string sql);

        /// <summary>
        /// GetAllTablesDDL looks up these lists by the key schema + "." + table.
        /// </summary>
        protected abstract Task<Dictionary<string, List<Column>>> GetAllTableColumns();
        protected abstract string GetPrimaryKeysSql();
        protected abstract string GetAllPrimaryKeysSql();
        protected abstract string GetAllUniqueConstraintsSql();

        public abstract Task<List<SchemaObject>> GetTables();
        public abstract Task<List<SchemaObject>> GetViews();
        public abstract Task<List<ForeignKey>> GetForeignKeys();
        /// <summary>
        /// Called per identity column while ConstructColumnsClause builds a column list. If the
        /// dialect declares the primary key inline, the implementation sets the ref flag to true,
        /// and the separate "primary key (...)" clause is then left out.
        /// </summary>
        public abstract string GetAutoIncrementSpecification(ref bool primaryKeySpecified);

        protected abstract string ReverseMapDataType(DataType dataType, long maxLength, int precision, int scale);
        /// <summary>
        /// Runs the finished insert command and returns a string result. InsertRecord hands it the
        /// identity column name so it can read back generated values.
        /// </summary>
        protected abstract Task<string> CompleteInsertCommand(DbCommand command, string identityColumn);

        /// <summary>
        /// Never consulted in this class.
        /// </summary>
        public virtual bool SupportsSchemaOnly => true;
        /// <summary>
        /// When false, UpdateRecord and ConstructUpdateSql both skip the old-value comparisons, so
        /// an update matches on primary key alone.
        /// </summary>
        public virtual bool SupportsOverwritePrevention => true;

        /// <summary>
        /// Write-only. Providers receive their user and password here, separate from the connection
        /// string.
        /// </summary>
        public Credentials Credentials
        {
            set => m_credentials = value;
        }

        /// <summary>
        /// Matched against a column's lower-cased DbDataType in ConstructUpdateSql. Columns of
        /// these types are compared by tolerance rather than by equality when checking old values.
        /// </summary>
        private readonly HashSet<string> floatingPointTypes = new HashSet<string>()
        {
            "float",
            "double",
            "real",
            "double precision",
            "binary_float",
            "binary_double"
        };

        /// <summary>
        /// Closes and disposes the shared connection, then clears the field. A second call, or a
        /// call before any connection exists, does nothing.
        /// </summary>
        public void CloseConnection()
        {
            if (m_connection != null)
            {
                m_connection.Close();
                m_connection.Dispose();
                // Clearing the field keeps later calls to CloseConnection away from the disposed
                // object.
                m_connection = null;
            }
        }

        /// <summary>
        /// Virtual so subclasses can release more resources. An override should still call this
        /// base to close the connection.
        /// </summary>
        public virtual void Dispose()
        {
            CloseConnection();
        }

        /// <summary>
        /// Returns a string describing the version of the RDBMS server we've connected to.
        /// </summary>
        public async Task<string> GetRdbmsVersion()
        {
            // Opens the connection first, because ExecuteScalarQuery is static and needs a live
            // connection passed in.
            MakeConnection();
            return (await ExecuteScalarQuery(m_connection, GetRdbmsVersionSql())).ToString();
        }

        /// <summary>
        /// Commands come from the shared connection, so they are bound to whatever MakeConnection
        /// established.
        /// </summary>
        public virtual DbCommand CreateCommand()
        {
            MakeConnection();
            return m_connection.CreateCommand();
        }

        /// <summary>
        /// The returned transaction must be passed to InsertRecord, UpdateRecord or DeleteRecord
        /// for their commands to take part in it.
        /// </summary>
        public DbTransaction CreateTransaction()
        {
            MakeConnection();
            return m_connection.BeginTransaction();
        }

        /// <summary>
        /// Find all the primary keys for all tables
        /// </summary>
        public async Task<Dictionary<string, List<string>>> GetAllPrimaryKeyColumns()
        {
            // Runs GetAllPrimaryKeysSql, which must return rows of (column, schema, table) in that
            // order. Each row is grouped under the key "schema.table", the same key
            // GetAllTablesDDL uses.
            MakeConnection();

            // Find all primary keys for the specified table
            using (DbCommand command = m_connection.CreateCommand())
            {
                command.CommandText = GetAllPrimaryKeysSql();
                
                // read primary key from sp result
                using (DbDataReader reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    Dictionary<string, List<string>> primaryKeyColumns = new Dictionary<string, List<string>>();

                    while (reader.Read())
                    {
                        string columnName = reader.GetString(0);
                        string schema = reader.GetString(1);
                        string tableName = reader.GetString(2);
                        // Example: the row (id, dbo, orders) adds "id" to the list under
                        // "dbo.orders". Composite keys add one row per column, in reader order.
                        string table = schema + "." + tableName;

                        if (!primaryKeyColumns.ContainsKey(table))
                        {
                            primaryKeyColumns[table] = new List<string>();
                        }

                        primaryKeyColumns[table].Add(columnName);
                    }

                    await reader.CloseAsync().ConfigureAwait(false);
                    return primaryKeyColumns;
                }
            }
        }

        /// <summary>
        /// Virtual so dialects can fetch keys differently. The default binds parameters named
        /// "schema" and "tablename", which GetPrimaryKeysSql must reference.
        /// </summary>
        public virtual async Task<List<string>> GetTablePrimaryKeyColumns(string schema, string table)
        {
            MakeConnection();

            // Find all primary keys for the specified table
            using (DbCommand command = m_connection.CreateCommand())
            {
                command.CommandText = GetPrimaryKeysSql();

                command.Parameters.Add(CreateParameter("schema", schema));
                command.Parameters.Add(CreateParameter("tablename", table));

                // read primary key from sp result
                using (DbDataReader reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    // Returns an empty list when the table has no primary key or does not exist.
                    List<string> primaryKeyColumns = new List<string>();

                    while (reader.Read())
                    {
                        string column = reader.GetString(0);
                        primaryKeyColumns.Add(column);
                    }

                    await reader.CloseAsync().ConfigureAwait(false);
                    return primaryKeyColumns;
                }
            }
        }

        /// <summary>
        /// Default dialect hook that adds no row limit, so BuildTableQuery emits no prefix.
        /// Dialects that place the limit before the column list override it.
        /// </summary>
        protected virtual string GetRowLimitPrefixSql(int maxRows)
        {
            return string.Empty;
        }

        /// <summary>
        /// Counterpart hook for dialects that place the limit after the table, for example in a
        /// trailing clause. The default adds nothing.
        /// </summary>
        protected virtual string GetRowLimitPostfixSql(int maxRows) {
            return string.Empty;
        }

        /// <summary>
        /// Construct an SQL query that will return a result set suitable for feeding into an IDataReader to view a table
        /// </summary>
        public string BuildTableQuery(string schema, string table, List<string> columns, bool distinct, int maxRows)
        {
            StringBuilder query = new StringBuilder();
            query.Append("select ");

            // DISTINCT comes before any row-limit prefix, so a prefix lands between DISTINCT and
            // the column list.
            if (distinct) {
                query.Append("distinct ");
            }

            // A maxRows of zero or less means no limit, and neither hook is called.
            if (maxRows > 0)
            {
                string prefix = GetRowLimitPrefixSql(maxRows);
                if (!string.IsNullOrEmpty(prefix))
                {
                    query.Append(prefix).Append(' ');
                }
            }
			
			// Null or empty columns select every column with *.
			if ( columns == null || columns.Count == 0 ) {
				query.Append('*');
			} else {
				for ( int i = 0; i < columns.Count; ++ i ) {
					if ( i > 0 ) {
						query.Append(", ");
					}
					SqlUtils.SafeAppend( query, columns[ i ], this );
				}
			}
			query.Append(" from ");
			query.Append(EscapeIdentifier(schema));
			query.Append('.');
			query.Append(EscapeIdentifier(table));
            // With distinct, rows where the first listed column is null are filtered out. Example:
            // columns [city, zip] gives "select distinct city, zip from s.t where city is not
            // null".
            if (distinct)
            {
                SqlUtils.SafeAppend(query.Append(" where "), columns[0], this).Append(" is not null");
            }

            // The postfix is appended last, after any WHERE clause, with one separating space.
            if (maxRows > 0)
            {
                string postfix = GetRowLimitPostfixSql(maxRows);
                if (!string.IsNullOrEmpty(postfix))
                {
                    query.Append(' ').Append(postfix);
                }
            }

            return query.ToString();
        }

        /// <summary>
        /// Construct an SQL query that will return a result set suitable for feeding into an IDataReader to view a single record.
        /// </summary>
        public string BuildRecordQuery(string schema, string table, List<string> columns, string[] keyColumns, string[] parameterNames)
        {
            StringBuilder query = new StringBuilder();
            query.Append("select ");

            if ( columns == null || columns.Count == 0 )
            {
                query.Append( '*' );
            } else {
                for ( int i = 0; i < columns.Count; ++ i ) {
                    if ( i > 0 ) {
                        query.Append( ", " );
                    }
                    SqlUtils.SafeAppend( query, columns[ i ], this );
                }
            }

            query.Append(" from ");
            query.Append(EscapeIdentifier(schema));
            query.Append('.');
            query.Append(EscapeIdentifier(table));

            query.Append( " where ");
			// Key conditions are joined with AND. Example: keys [a, b] with names [p0, p1] gives
			// "where a = <p0> and b = <p1>", with parameter syntax from GetParameterSql.
			for ( int i = 0; i < keyColumns.Length; ++ i ) {
				if ( i != 0 ) {
					query.Append(" and ");
				}
				SqlUtils.SafeAppend( query, keyColumns[ i ], this );
				query.Append(" = ");
				query.Append( GetParameterSql( parameterNames[ i ] ) );
			}

            return query.ToString();
        }

        /// <summary>
        /// Execute an SQL query and return the result as a list of strings.
        /// </summary>
        public static async Task<List<string>> ExecuteStringCollectionQuery(DbConnection connection, string query)
        {
            // Static so it can run on any open connection, not only m_connection.
            using (DbCommand command = connection.CreateCommand())
            {
                command.CommandText = query;

                // read schema from sp result
                using (DbDataReader reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    List<string> list = new List<string>();
                    while (reader.Read())
                    {
                        // The cast requires the first column to hold non-null strings. Other
                        // columns in the result are ignored.
                        list.Add((string)reader.GetValue(0));
                    }
                    await reader.CloseAsync().ConfigureAwait(false);
                    return list;
                }
            }
        }

        /// <summary>
        /// Execute an SQL query and return the result as an object.
        /// </summary>
        public static async Task<object> ExecuteScalarQuery(DbConnection connection, string query)
        {
            // ExecuteScalarAsync returns the first column of the first row.
            using (DbCommand command = connection.CreateCommand())
            {
                command.CommandText = query;
                return await command.ExecuteScalarAsync();
            }
        }

        /// <summary>
        /// Used by dialect GetTables and GetViews. The query must return (schema, name) rows, and
        /// every row is tagged with the same schemaObjectType.
        /// </summary>
        protected async Task<List<SchemaObject>> GetSchemaObjects(string query, SchemaObjectType schemaObjectType)
        {
            MakeConnection();

            List<SchemaObject> schemaObjects = new List<SchemaObject>();

            using (DbCommand command = m_connection.CreateCommand())
            {
                command.CommandText = query;

                // read schema from sp result
                using (DbDataReader reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    while (await reader.ReadAsync())
                    {
                        string schema = reader.GetString(0);
                        string objectName = reader.GetString(1);
                        schemaObjects.Add(new SchemaObject(schema, objectName, schemaObjectType));
                    }
                    await reader.CloseAsync().ConfigureAwait(false);
                    return schemaObjects;
                }
            }
        }

        /// <summary>
        /// The query must return seven string columns in this order: constraint, table schema,
        /// table, column, referenced schema, referenced table, referenced column. A multi-column
        /// key comes back as one row per column, all sharing a constraint name.
        /// </summary>
        protected async Task<List<ForeignKey>> GetForeignKeys(string query)
        {
            MakeConnection();

            var foreignKeys = new List<ForeignKey>();

            using (var command = m_connection.CreateCommand())
            {
                command.CommandText = query;

                // read schema from sp result
                using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    while (await reader.ReadAsync())
                    {
                        string constraintName = reader.GetString(0);
                        string parentTableSchema = reader.GetString(1);
                        string table = reader.GetString(2);
                        string column = reader.GetString(3);
                        string referencedTableSchema = reader.GetString(4);
                        string referencedTable = reader.GetString(5);
                        string referencedColumn = reader.GetString(6);
                        foreignKeys.Add(new ForeignKey(constraintName, parentTableSchema, table, column,
                                               referencedTableSchema, referencedTable, referencedColumn));
                    }

                    await reader.CloseAsync().ConfigureAwait(false);

                    // The unique-constraint catalog query only runs when at least one foreign key
                    // was found.
                    if (foreignKeys.Count > 0)
                    {
                        // Detect one to one relationships, by counting number of relationship constraints, and number of unique constraints
                        await DetectOneToOneRelationships(foreignKeys);
                    }

                    return foreignKeys;
                }
            }
        }

        /// <summary>
        /// Expects rows of (schema, table, column, constraint). Rows with the same constraint name
        /// are folded into one UniqueConstraint whose columns keep reader order.
        /// </summary>
        private async Task<List<UniqueConstraint>> GetUniqueConstraints()
        {
            MakeConnection();

            var query = GetAllUniqueConstraintsSql();

            using (var command = m_connection.CreateCommand())
            {
                command.CommandText = query;

                var constraintDict = new Dictionary<string, UniqueConstraint>();

                using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    while (await reader.ReadAsync())
                    {
                        string schemaName = reader.GetString(0);
                        string tableName = reader.GetString(1);
                        string columnName = reader.GetString(2);
                        string constraintName = reader.GetString(3);

                        if (!constraintDict.TryGetValue(constraintName, out var constraint))
                        {
                            constraint = new UniqueConstraint
                            {
                                ConstraintName = constraintName,
                                SchemaName = schemaName,
                                TableName = tableName
                            };
                            constraintDict[constraintName] = constraint;
                        }

                        constraint.AddColumn(columnName);
                    }

                    await reader.CloseAsync().ConfigureAwait(false);

                    return constraintDict.Values.ToList();
                }
            }
        }


        /// <summary>
        /// Marks a foreign key as unique, meaning one child row per parent, when its column set
        /// exactly matches a unique constraint on the same table. Every row of a multi-column key
        /// gets the same flag.
        /// </summary>
        private async Task DetectOneToOneRelationships(List<ForeignKey> foreignKeys)
        {
            // Groups the per-column rows back into whole constraints, so a two-column key is
            // matched as one set of two columns.
            var constraintDict = foreignKeys
                .GroupBy(fk => fk.ConstraintName)
                .ToDictionary(g => g.Key, g => g.ToList());

            var uniqueConstraints = await GetUniqueConstraints();

            foreach (var constraintGroup in constraintDict.Values)
            {
                if (HaveUniqueConstraint(constraintGroup, uniqueConstraints, out var constraintName))
                {
                    foreach (var fk in constraintGroup)
                    {
                        fk.IsUnique = true;
                    }
                }
            }
        }

        /// <summary>
        /// Matching ignores column order and letter case, but the number of columns must be equal.
        /// Example: a key on (A, b) matches UNIQUE (B, a), while UNIQUE (a, b, c) does not match.
        /// </summary>
        private static bool HaveUniqueConstraint(List<ForeignKey> foreignKeysForConstraint, List<UniqueConstraint> uniqueConstraints, out string matchingConstraintName)
        {
            matchingConstraintName = null;
            if (!foreignKeysForConstraint.Any())
                return false;

            // All rows in a group share a table, so the first row identifies which table's
            // constraints to consider.
            var firstFk = foreignKeysForConstraint.First();
            var columns = foreignKeysForConstraint.Select(fk => fk.Column).ToList();

            // Filter constraints to the right table
            var relevantConstraints = uniqueConstraints
                .Where(uc => string.Equals(uc.SchemaName, firstFk.Schema, StringComparison.OrdinalIgnoreCase)
                          && string.Equals(uc.TableName, firstFk.Table, StringComparison.OrdinalIgnoreCase))
                .ToList();

            foreach (var constraint in relevantConstraints)
            {
                // Match: Same number of columns and all columns are present
                if (constraint.ColumnNames.Count == columns.Count &&
                    columns.All(col => constraint.ColumnNames.Any(ucCol => string.Equals(col, ucCol, StringComparison.OrdinalIgnoreCase))))
                {
                    matchingConstraintName = constraint.ConstraintName;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Tables come first, then views, each in the order its query returned.
        /// </summary>
        public async Task<List<SchemaObject>> GetTablesAndViews()
        {
            var tablesAndViews = new List<SchemaObject>();

            var tables = await GetTables().ConfigureAwait(false);
            tablesAndViews.AddRange(tables);

            var views = await GetViews().ConfigureAwait(false);
            tablesAndViews.AddRange(views);

            return tablesAndViews;
        }
        
        /// <summary>
        /// Copies rows on the server with one INSERT ... SELECT and returns the affected row count.
        /// No rows pass through this process.
        /// </summary>
        public async Task<int> CopyTable(TableCopyMapping mapping)
        {
            var queryBuilder = new StringBuilder();
            var destColumns = mapping.Columns.Select(c => EscapeIdentifier(c.DestColumn));
            var sourceColumns = mapping.Columns.Select(c => EscapeIdentifier(c.SourceColumn));

            // The batch tag is added only when both the column and the tag are non-empty. The same
            // test is repeated at two later points, and all three must stay in step or the column
            // and value lists will not line up.
            if ( !string.IsNullOrEmpty(mapping.BatchTagColumn) && !string.IsNullOrEmpty(mapping.BatchTag) ) {
                destColumns = destColumns.Append(EscapeIdentifier(mapping.BatchTagColumn));
            }
            
            // Example: columns a→x and b→y with tag column batch gives "INSERT INTO d.t (x, y,
            // batch) SELECT a, b, <batchTag> FROM s.u", so every copied row gets the same tag
            // value.
            queryBuilder.Append($"INSERT INTO {EscapeIdentifier(mapping.DestSchema)}.{EscapeIdentifier(mapping.DestTable)} ({string.Join(", ", destColumns)})");
            queryBuilder.Append(" SELECT ");
            queryBuilder.Append(string.Join(", ", sourceColumns));
            if ( !string.IsNullOrEmpty(mapping.BatchTagColumn) && !string.IsNullOrEmpty(mapping.BatchTag) ) {
                queryBuilder.Append(", ").Append( GetParameterSql("batchTag") );
            }
            queryBuilder.Append($" FROM {EscapeIdentifier(mapping.SourceSchema)}.{EscapeIdentifier(mapping.SourceTable)}");

            MakeConnection();
            using (DbCommand command = m_connection.CreateCommand())
            {
                command.CommandText = queryBuilder.ToString();
                if (!string.IsNullOrEmpty(mapping.BatchTagColumn) && !string.IsNullOrEmpty(mapping.BatchTag))
                {
                    // The tag is bound as a parameter, not spliced into the text.
                    command.Parameters.Add(CreateParameter("batchTag", mapping.BatchTag));
                }
                return await command.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Returns the comma-and-newline separated column definitions, plus an optional primary key
        /// clause, for a CREATE TABLE body. securityCheck chooses between SqlUtils.SafeAppend and
        /// UnsafeAppend for column names.
        /// </summary>
        private string ConstructColumnsClause(List<Column> columns, List<string> primaryKeyColumns, bool securityCheck)
        {
            // Define columns
            StringBuilder sb = new StringBuilder();
            // Stays false unless GetAutoIncrementSpecification sets it, which tells this method
            // that the key was already declared inline.
            bool autoIncrementSpecified = false;

            for (var columnIndex = 0; columnIndex < columns.Count; columnIndex++)
            {
                // Columns with an Unspecified type are left out entirely, along with their
                // separator.
                if (columns[columnIndex].DataType != DataType.Unspecified)
                {
                    if (sb.Length > 0) sb.Append(",\n");
                    sb.Append("  ");
                    if (securityCheck)
                    {
                        SqlUtils.SafeAppend(sb, columns[columnIndex].Name, this);
                    }
                    else
                    {
                        SqlUtils.UnsafeAppend(sb, columns[columnIndex].Name, this);
                    }
                    sb.Append(' ');

                    // Type precedence: a native DbDataType wins, then an identity column gets the
                    // dialect's auto-increment type, and otherwise the generic DataType is mapped
                    // back through ReverseMapDataType.
                    if (!string.IsNullOrEmpty(columns[columnIndex].DbDataType))
                    {
                        sb.Append(BuildDbDataTypeSpec(columns[columnIndex]));
                    }
                    else if (columns[columnIndex].IsIdentity)
                    {
                        sb.Append(GetAutoIncrementSpecification(ref autoIncrementSpecified));
                    }
                    else
                    {
                        sb.Append(ReverseMapDataType(columns[columnIndex].DataType,
                                                     columns[columnIndex].MaxLength,
                                                     columns[columnIndex].Precision,
                                                     columns[columnIndex].Scale));
                    }

                    // Nullable columns get no explicit NULL keyword and rely on the database
                    // default.
                    if (!columns[columnIndex].IsNullable) sb.Append(" not null");
                }
            }
            
            // If one of the columns defines itself as being the identity column,
            // and it's not already defined as the primary key (e.g. in Postgres for Identity),
            // define the primary key now
            if (!autoIncrementSpecified && primaryKeyColumns != null && primaryKeyColumns.Count > 0)
            {
                // A null or empty key list adds no clause, so a table with no primary key gets
                // none.
                sb.Append(",\n");
                sb.Append("  primary key (");
                if (securityCheck)
                {
                    SqlUtils.SafeAppendList(sb, primaryKeyColumns, this);
                }
                else
                {
                    SqlUtils.UnsafeAppendList(sb, primaryKeyColumns, this);
                }
                sb.Append(')');
            }

            return sb.ToString();
        }

        /// <summary>
        /// Rebuilds a native type with its size arguments. Example: DbDataType "NVARCHAR" with
        /// MaxLength 50 gives "nvarchar(50)", and "DECIMAL" with precision 10 and scale 2 gives
        /// "decimal(10, 2)".
        /// </summary>
        private static string BuildDbDataTypeSpec(Column c)
        {
            string type = c.DbDataType.ToLower();
            string spec;

            switch (type)
            {
                case "varchar": 
                    spec = $"varchar({c.MaxLength})";
                    break;

                case "nvarchar":
                    spec = $"nvarchar({c.MaxLength})";
                    break;

                case "varchar2":
                    spec = $"varchar2({c.MaxLength})";
                    break;

                case "nvarchar2":
                    spec = $"nvarchar2({c.MaxLength})";
                    break;

                case "character varying":
                    spec = $"character varying({c.MaxLength})";
                    break;

                case "decimal":
                    spec = $"decimal({c.Precision}, {c.Scale})";
                    break;

                case "number":
                    spec = $"number({c.Precision}, {c.Scale})";
                    break;

                // A char column with MaxLength 0 or less falls through to default and is written
                // as bare "char".
                case "char" when c.MaxLength > 0:
                    spec = $"char({c.MaxLength})";
                    break;

                // Any other type, such as "INT", passes through lower-cased without arguments.
                default:
                    spec = type;
                    break;
            }

            return spec;
        }

        /// <summary>
        /// Creates an unqualified table, so it lands in the connection's default schema.
        /// primaryKeyColumnName is used only when no column is marked IsPrimaryKey.
        /// </summary>
        public async Task CreateTable(string tableName, Column[] columns, string primaryKeyColumnName)
        {
            var columnList = columns.ToList();
            var primaryKeys = new List<string>();
            foreach (var column in columnList)
            {
                if (column.IsPrimaryKey)
                {
                    primaryKeys.Add(column.Name);
                }
            }

            // With no marked keys and a name given, a new integer identity column is appended last
            // and becomes the key. Its IsNullable is left at the Column default.
            if (primaryKeys.Count == 0 && !string.IsNullOrEmpty(primaryKeyColumnName))
            {
                var pkCol = new Column { Name = primaryKeyColumnName, DataType = DataType.Integer, IsIdentity = true};
                columnList.Add(pkCol);
                primaryKeys.Add(pkCol.Name);
            }
            StringBuilder sb = new StringBuilder();

            sb.Append("create table ");
            SqlUtils.SafeAppend(sb, tableName, this).Append('\n');
            sb.Append("(\n");

            // securityCheck is true here, so names go through SqlUtils.SafeAppend.
            sb.Append(ConstructColumnsClause(columnList, primaryKeys, securityCheck: true));
            sb.Append("\n)");

            var createSql = sb.ToString();

            MakeConnection();

            using (DbCommand command = m_connection.CreateCommand())
            {
                command.CommandText = createSql;
                await command.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Builds one schema-qualified CREATE TABLE for scripting. Table names use SafeAppend,
        /// while column names go through ConstructColumnsClause with securityCheck off.
        /// </summary>
        private string ConstructTableDDL( string schemaName, string tableName, Column[] columns, List<string> primaryKeyColumns) {
            // Define table
            StringBuilder sb = new StringBuilder();
            sb.Append("create table ");
            SqlUtils.SafeAppend(sb, schemaName, this);
            sb.Append('.');
            SqlUtils.SafeAppend(sb, tableName, this).Append(' ');
            sb.Append('(');
			sb.Append("\n");
			sb.Append(ConstructColumnsClause(columns.ToList(), primaryKeyColumns, securityCheck: false));
			sb.Append("\n)");
			return sb.ToString();
		}

		/// <summary>
		/// Scripts every table, then every foreign key, as one text. Tables must all be created
		/// before the ALTER TABLE statements that reference them.
		/// </summary>
		public async Task<string> GetAllTablesDDL() {
			StringBuilder sb = new StringBuilder();

			// Get information about all tables, columns, and primary keys
            var tableAndColumns = await GetAllTableColumns();
            var tableAndPrimaryKeys = await GetAllPrimaryKeyColumns();

            // Go through every table
			var tables = await GetTables().ConfigureAwait(false);
            foreach (var t in tables)
            {
                var key = t.Schema + "." + t.ObjectName;
                // Tables with no entry in the column map are skipped silently.
                if (tableAndColumns.ContainsKey(key))
                {
                    var columns = tableAndColumns[key];
                    {
                        // primaryKeyColumns stays null when the table has no key.
                        // ConstructColumnsClause treats that as no key clause.
                        tableAndPrimaryKeys.TryGetValue(key, out var primaryKeyColumns);
                        var tableDdl = ConstructTableDDL(t.Schema, t.ObjectName, columns.ToArray(), primaryKeyColumns);
                        sb.Append(tableDdl);
                        sb.Append(";\n\n");
                    }
                }
            }

            var foreignKeys = await GetForeignKeys();
            var grouped = new Dictionary<string, List<ForeignKey>>();

            foreach (var foreignKey in foreignKeys)
            {
                // Rows are grouped by schema plus constraint name, so a multi-column key becomes
                // one statement, with its columns in reader order.
                string key = foreignKey.Schema + "." + foreignKey.ConstraintName;
                if (!grouped.TryGetValue(key, out var bucket))
                {
                    bucket = new List<ForeignKey>();
                    grouped[key] = bucket;
                }
                bucket.Add(foreignKey);
            }

            foreach (string key in grouped.Keys)
            {
                List<ForeignKey> group = grouped[key];
                var columns = new List<string>();
                var foreignColumns = new List<string>();
                foreach (var foreignKey in group)
                {
                    columns.Add(foreignKey.Column);
                    foreignColumns.Add(foreignKey.ForeignColumn);
                }

                sb.Append("alter table ");
                SqlUtils.UnsafeAppend(sb, group[0].Schema, this).Append('.');
                SqlUtils.UnsafeAppend(sb, group[0].Table, this);

                sb.Append(" add constraint ");
                // The constraint name is appended as read from the catalog, not escaped.
                sb.Append(group[0].ConstraintName);
                sb.Append("\n");

                sb.Append("foreign key (");
                SqlUtils.UnsafeAppendList(sb, columns, this);
                sb.Append(")\n");

                sb.Append("references ");
                // The referenced table is qualified with group[0].Schema, the schema of the
                // referencing table.
                SqlUtils.UnsafeAppend(sb, group[0].Schema, this).Append('.');
                SqlUtils.UnsafeAppend(sb, group[0].ForeignTable, this);
                sb.Append(" (");
                SqlUtils.UnsafeAppendList(sb, foreignColumns, this);
                sb.Append(");");

                sb.Append("\n\n");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Adds a column of the mapped generic type only. DbDataType and IsNullable are not used
        /// here.
        /// </summary>
        public async Task AddColumn(string schemaName, string tableName, Column column)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("alter table ");
            SqlUtils.SafeAppend(sb, schemaName, this).Append('.');
            SqlUtils.SafeAppend(sb, tableName, this);
            sb.Append(" add ");
            SqlUtils.SafeAppend(sb, column.Name, this).Append(' ');
            sb.Append(ReverseMapDataType(column.DataType, column.MaxLength, column.Precision, column.Scale));

            var sql = sb.ToString();
            MakeConnection();

            using (DbCommand command = m_connection.CreateCommand())
            {
                command.CommandText = sql;
                await command.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Dialect hook for how a date parameter appears in SQL, for example wrapped in a
        /// conversion. The default is the plain parameter reference.
        /// </summary>
        public virtual string GetDateParameterSql(string parameterName) {
            return GetParameterSql(parameterName);
        }
        /// <summary>
        /// Same hook for boolean parameters. Both are used in SET clauses and insert VALUES lists.
        /// </summary>
        public virtual string GetBooleanParameterSql(string parameterName) {
            return GetParameterSql(parameterName);
        }

        /// <summary>
        /// Inserts string rows in batches of ten, each batch one multi-row INSERT. The callback
        /// receives the running count of data rows, excluding any header.
        /// </summary>
        public async Task InsertRecords(string schema, string tableName, DatabaseField[] fields, List<string[]> records, bool firstRowIsHeader, string culture, Func<int, Task> progressCallback)
        {
            const int batchSize = 10;
            MakeConnection();

            // GetCultureInfo throws for an unknown culture name, before anything is inserted.
            var cultureInfo = CultureInfo.GetCultureInfo(culture);
            // Example: 25 records with a header give offset 1. Rows 1 to 24 go in batches of 10,
            // 10 and 4, and the callback receives 10, 20 and 24.
            int dataRowOffset = firstRowIsHeader ? 1 : 0;

            int currentIndex = dataRowOffset;
            while (currentIndex < records.Count)
            {
                int currentBatchSize = Math.Min(batchSize, records.Count - currentIndex);
                await InsertBatch(schema, tableName, fields, records, currentIndex, currentBatchSize, cultureInfo);
                currentIndex += currentBatchSize;
                if (progressCallback != null)
                    await progressCallback(currentIndex - dataRowOffset);
            }
        }

        /// <summary>
        /// Relies on the connection that InsertRecords opened. It has no transaction, so batches
        /// already committed stay if a later one fails.
        /// </summary>
        private async Task InsertBatch(string schema, string tableName, DatabaseField[] fields, List<string[]> records, int startIndex, int batchSize, CultureInfo cultureInfo)
        {
            using (var command = m_connection.CreateCommand())
            {
                command.CommandType = CommandType.Text;
                // The SQL is regenerated for each batch because the final batch may be shorter and
                // need fewer VALUES groups.
                command.CommandText = ConstructInsertSql(schema, tableName, fields, null, batchSize);

                // Add required parameters
                for (int j = 0; j < batchSize; j++)
                {
                    for (int i = 0; i < fields.Length; i++)
                    {
                        // Unspecified fields are skipped both here and in ConstructInsertSql, so
                        // the parameter set matches the column list.
                        if (fields[i].DataType != DataType.Unspecified)
                        {
                            command.Parameters.Add(CreateTypedParameter($"field{j}_{i}", fields[i].DataType));
                        }
                    }
                }

                // Bind and execute parameters
                for (int j = 0; j < batchSize; j++)
                {
                    var record = records[startIndex + j];
                    for (int i = 0; i < fields.Length; i++)
                    {
                        if (fields[i].DataType != DataType.Unspecified)
                        {
                            object valueToUse;

                            // Blank or unparsable dates become NULL instead of failing. Parsing
                            // uses the caller's culture.
                            if (Utils.IsDateDataType(fields[i].DataType))
                            {
                                if (string.IsNullOrWhiteSpace(record[i]))
                                {
                                    valueToUse = DBNull.Value;
                                }
                                else
                                {
                                    if (DateTime.TryParse(record[i], cultureInfo, out var date))
                                    {
                                        valueToUse = date;
                                    }
                                    else
                                    {
                                        valueToUse = DBNull.Value;
                                    }
                                }
                            }
                            else if ((fields[i].DataType == DataType.Integer || fields[i].DataType == DataType.Number) && !string.IsNullOrWhiteSpace(record[i]))
                            {
                                // Numbers are parsed with the caller's culture, unlike
                                // ConvertValue. Example: "1,5" with a German culture gives 1.5.
                                // Unparsable text throws a FormatException and stops the import.
                                valueToUse = fields[i].DataType == DataType.Integer ? (object)Convert.ToInt64(record[i], cultureInfo) : Convert.ToDouble(record[i], cultureInfo);
                            }
                            else
                            {
                                valueToUse = ConvertValue(record[i], fields[i].DataType, null);
                            } 
                            // The parameter is found by the same string GetParameterSql produced
                            // when building the SQL.
                            command.Parameters[GetParameterSql($"field{j}_{i}")].Value = valueToUse;
                        }
                    }
                }

                int rowsAffected = await command.ExecuteNonQueryAsync();
                // A batch that inserts fewer or more rows than it sent aborts the import with an
                // exception.
                if (rowsAffected != batchSize)
                {
                    throw new ApplicationException($"Failed to insert rows into \"{tableName}\". Expected {batchSize} but inserted {rowsAffected}");
                }
            }
        }

        /// <summary>
        /// Builds a Unicode string literal by doubling single quotes. Example: it's becomes
        /// N'it''s'. Dialects without N'' literals override it.
        /// </summary>
        public virtual string StringLiteral(string value)
        {
            return "N'" + value.Replace("'", "''") + '\'';
        }

        /// <summary>
        /// Hook that lets dialects store booleans as another type, such as a number. The default
        /// passes the bool through.
        /// </summary>
        public virtual object ConvertBoolValue(bool value)
        {
            return value;
        }

        /// <summary>
        /// A blank string gives null, not DBNull. Any other value is formatted as text in the fixed
        /// pattern below after Convert.ToDateTime, which throws on text it cannot parse.
        /// </summary>
        public virtual object ConvertDateValue(object value, DataType dataType, Column column)
        {
            var str = value as string;
            if ( str != null && string.IsNullOrWhiteSpace( str ) ) {
                return null;
            }
            const string format = "yyyy-MM-ddTHH:mm:ss";
            return (value is DateTime) ? ((DateTime)value).ToString(format) :
                       Convert.ToDateTime(value).ToString(format);
        }

        /// <summary>
        /// Normalises a value for a parameter of the given type. null and most blanks become
        /// DBNull. tableColumn is passed on only to ConvertDateValue.
        /// </summary>
        private object ConvertValue(object value, DataType dataType, Column tableColumn)
        {
            if (value == null)
            {
                return DBNull.Value;
            }

            if (dataType == DataType.Text)
            {
                return value.ToString();
            }

            // A blank date returns DBNull before ConvertDateValue can see it, so that method's
            // null result is only reached by direct callers.
            if (Utils.IsDateDataType(dataType))
            {
                if (string.IsNullOrWhiteSpace(value.ToString()))
                {
                    return DBNull.Value;
                }

                return ConvertDateValue(value, dataType, tableColumn);
            }

            if (dataType == DataType.Boolean)
            {
                if (value is bool b)
                {
                    return ConvertBoolValue(b);
                }

                // Text is lower-cased and tested against FieldTypeDetector.trueValues. Any
                // non-blank text not in that set counts as false.
                string parsedValue = value.ToString().ToLowerInvariant();
                if (string.IsNullOrWhiteSpace(parsedValue))
                {
                    return DBNull.Value;
                }

                return ConvertBoolValue(FieldTypeDetector.trueValues.Contains(parsedValue));
            }

            // Unlike InsertBatch, these conversions use the current thread culture.
            if (dataType == DataType.Integer || dataType == DataType.Number)
            {
                if (string.IsNullOrWhiteSpace(value.ToString()))
                {
                    return DBNull.Value;
                }

                if (dataType == DataType.Integer)
                {
                    return Convert.ToInt64(value);
                }

                return Convert.ToDouble(value);
            }

            if (dataType == DataType.UniqueIdentifier)
            {
                // Guid.Parse throws on text that is not a valid GUID.
                return Guid.Parse(value.ToString());
            }

            // Convert empty strings to null
            if (value is string str && string.IsNullOrEmpty(str))
            {
                return DBNull.Value;
            }

            return value.ToString();
        }

        /// <summary>
        /// Inserts one record inside the caller's transaction. Parameter names are field0_{j}, the
        /// single-row form that ConstructInsertSql uses when rowsInBatch is 1. returnRecord is not
        /// read.
        /// </summary>
        public async Task<string> InsertRecord(DbTransaction transaction, string schema, string tableName, DatabaseField[] fields, object[] values, string identityColumn, bool returnRecord)
        {
            // Refuses an empty field list, which would otherwise produce "insert into t() values
            // ()".
            if ( fields.Length == 0 ) {
                throw new ApplicationException( "Unable to add record. Please select at least one data field to include in your query." );
            }

            MakeConnection();
            
            // Insert the record and return the identity column
            using (DbCommand command = m_connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandType = CommandType.Text;
                command.CommandText = ConstructInsertSql(schema, tableName, fields, identityColumn, 1);

                // Add parameters
                for (int j = 0; j < fields.Length; j++)
                {
                    var p = CreateTypedParameter("field0_" + j.ToString(), fields[j].DataType);
                    command.Parameters.Add(p);
                }

                // Set parameter values
                for ( int j = 0; j < fields.Length; ++ j )
                {
                    var valueToUse = ConvertValue(values[j], fields[j].DataType, null);
                    command.Parameters[GetParameterSql("field0_" + j.ToString())].Value = valueToUse;
                }

                return await CompleteInsertCommand(command, identityColumn);
            }
        }

        /// <summary>
        /// Updates exactly one row found by primary key inside the caller's transaction. Unless
        /// overwrite is set, it also requires each old value to still be in place, and it throws
        /// ConflictingUpdateException when the row count is not one.
        /// </summary>
        public async Task UpdateRecord(DbTransaction transaction, string schemaName, string tableName, ColumnAndValue[] primaryKeyValues, DatabaseField[] updateFields, Column[] tableColumns, object[] oldValues, object[] values, bool overwrite, bool returnRecord)
        {
            if ( updateFields.Length == 0 ) {
                throw new ApplicationException( "Unable to update record. Please select at least one data field to include in your query." );
            }

            MakeConnection();
            using (DbCommand command = m_connection.CreateCommand())
            {
                command.Transaction = transaction;

                // Build UPDATE command clauses
                bool[] oldIsNull = null;
                // Key columns are collected so the old-value checks below skip them, since the
                // WHERE clause already pins them.
                HashSet<string> primaryKeys = new HashSet<string>();
                {
                    // Set field values
                    for ( int i = 0; i < updateFields.Length; ++i )
                    {
                        // Matched by exact, case-sensitive name. An update field not found in
                        // tableColumns gives a null tableColumn, which ConvertValue accepts.
                        var tableColumn = Array.Find(tableColumns, item => item.Name == updateFields[i].Name);
                        var valueToUse = ConvertValue(values[i], updateFields[i].DataType, tableColumn);
                        command.Parameters.Add(CreateTypedParameter("field" + i.ToString(), updateFields[i].DataType));
                        command.Parameters[GetParameterSql("field" + i.ToString())].Value = valueToUse;
                    }

                    // Build primary key conditions
                    for ( int i = 0; i < primaryKeyValues.Length; ++i )
                    {
                        // Each primary key column must exist in tableColumns, because its DataType
                        // is read here.
                        var col = Array.Find(tableColumns, item => item.Name == primaryKeyValues[i].Column);
                        var valueToUse = ConvertValue(primaryKeyValues[i].Value, col.DataType, col);
                        command.Parameters.Add(CreateTypedParameter("pk" + i.ToString(), col.DataType));
                        command.Parameters[GetParameterSql("pk" + i.ToString())].Value = valueToUse;
                        primaryKeys.Add(primaryKeyValues[i].Column);
                    }

                    // Build overwrite prevention conditions
                    if ( !overwrite && SupportsOverwritePrevention ) {
                        oldIsNull = new bool[updateFields.Length];
                        for ( int i = 0; i < updateFields.Length; ++ i ) {
                            if (!primaryKeys.Contains(updateFields[i].Name) && updateFields[i].DataType != DataType.Unspecified)
                            {
                                var tableColumn = Array.Find(tableColumns, item => item.Name == updateFields[i].Name);
                                var valueToUse = ConvertValue(oldValues[i], updateFields[i].DataType, tableColumn);
                                // NULL old values get no parameter. ConstructUpdateSql writes "is
                                // null" for them, because "= NULL" never matches in SQL.
                                oldIsNull[i] = valueToUse is DBNull;
                                if ( !oldIsNull[ i ] ) {
                                    // Old values use untyped CreateParameter, so the provider
                                    // infers their type from the converted value.
                                    command.Parameters.Add( CreateParameter( "old" + i.ToString(), valueToUse ) );
                                }
                            }
                        }
                    }
                }

                command.CommandType = CommandType.Text;
                // The text is built after the parameters, using oldIsNull, which is only known
                // once old values have been converted.
                command.CommandText = ConstructUpdateSql(schemaName, tableName, primaryKeyValues, updateFields, tableColumns, oldIsNull, overwrite);

                // Update the record
                int recordsAffected = await command.ExecuteNonQueryAsync();

                // An update affecting zero or more than one records is an error because one (and exactly one) record is what
                // we look for using the primary key values
                if (recordsAffected != 1)
                {
                    throw new ConflictingUpdateException(
                        "Unable to update record. Someone else may have updated the record first.", schemaName,
                        tableName, tableColumns);
                }
            }
        }

        /// <summary>
        /// Produces "update [schema.]table set c = &lt;fieldN&gt;, ... where pk = &lt;pkN&gt; and
        /// ..." followed by the optional old-value checks. Parameter names must match those added
        /// in UpdateRecord.
        /// </summary>
        private string ConstructUpdateSql(string schema, string tableName, ColumnAndValue[] primaryKeyValues, DatabaseField[] updateFields, Column[] tableColumns, bool[] oldIsNull, bool overwrite)
        {
            StringBuilder sql = new StringBuilder();

            // Build command text
            sql.Append("update ");
            // An empty schema leaves the table unqualified.
            if (!string.IsNullOrEmpty(schema)) {
                sql.Append(EscapeIdentifier(schema)).Append('.');
            }
            SqlUtils.SafeAppend(sql, tableName, this);

            // Build SET clauses
            sql.Append(" set ");
            for ( int i = 0; i < updateFields.Length; ++ i ) {
                if ( i != 0 )
                {
                    sql.Append(", ");
                }

                sql.Append(EscapeIdentifier(updateFields[i].Name));
                sql.Append(" = ");

                // Date and boolean fields go through the dialect's parameter hooks, and other
                // types use the plain reference.
                if (updateFields[i].DataType == DataType.Date)
                {
                    sql.Append(GetDateParameterSql("field" + i.ToString()));
                }
                else if (updateFields[i].DataType == DataType.Boolean)
                {
                    sql.Append(GetBooleanParameterSql("field" + i.ToString()));
                }
                else
                {
                    sql.Append(GetParameterSql("field" + i.ToString()));
                }
            }

            // Build WHERE clause for primary keys.
            sql.Append(" where ");
            HashSet<string> primaryKeys = new HashSet<string>();
            for ( int i = 0; i < primaryKeyValues.Length; ++ i ) {
                if (i != 0)
                {
                    sql.Append(" and ");
                }
                sql.Append(EscapeIdentifier(primaryKeyValues[i].Column));
                sql.Append(" = ");
                sql.Append(GetParameterSql("pk" + i.ToString()));
                primaryKeys.Add(primaryKeyValues[i].Column);
            }

            // Build WHERE clauses for preventing overwrite of another user's changes
            if ( !overwrite && SupportsOverwritePrevention ) {
                for ( int i = 0; i < updateFields.Length; ++ i ) {
                    if (!primaryKeys.Contains(updateFields[i].Name) && updateFields[i].DataType != DataType.Unspecified)
                    {
                        // This reads DbDataType of the matching table column, so every compared
                        // field must be present in tableColumns with a DbDataType set.
                        var sqlDataType = Array.Find(tableColumns, item => item.Name == updateFields[i].Name).DbDataType.ToLower();

                        sql.Append(" and ");
                        var columnName = EscapeIdentifier(updateFields[i].Name);
                        // Fields that were NULL when read must still be NULL. No parameter exists
                        // for them.
                        if (oldIsNull[ i ])
                        {
                            sql.Append(columnName).Append( " is null " );
                        }
                        else if (floatingPointTypes.Contains(sqlDataType))
                        {
                            // Use approximate comparison for floating point types because they can store values imprecisely,
                            // so a simple equality comparison may fail even for unchanged values.
                            sql.Append("abs(");
                            sql.Append(columnName);
                            sql.Append(" - ");
                            sql.Append(GetParameterSql("old" + i.ToString()));
                            sql.Append(") < 0.001");
                        }
                        else
                        {
                            sql.Append(columnName).Append(" = ");

                            // Only Date gets the date hook here. Booleans are compared with a
                            // plain parameter.
                            if (updateFields[i].DataType == DataType.Date)
                            {
                                sql.Append(GetDateParameterSql("old" + i.ToString()));
                            }
                            else
                            {
                                sql.Append(GetParameterSql("old" + i.ToString()));
                            }
                        }
                    }
                }
            }

            return sql.ToString();
        }

        /// <summary>
        /// Builds "insert into [schema.]table(cols) values (...), (...)" with rowsInBatch row
        /// groups. Example: fields a, b and 2 rows give values (&lt;field0_0&gt;,
        /// &lt;field0_1&gt;), (&lt;field1_0&gt;, &lt;field1_1&gt;).
        /// </summary>
        private string ConstructInsertSql(string schema, string tableName, DatabaseField[] fields, string identityColumn, int rowsInBatch)
        {
            // Build command text
            StringBuilder sql = new StringBuilder();
            sql.Append("insert into ");
            if (!string.IsNullOrEmpty(schema)) {
                sql.Append(EscapeIdentifier(schema)).Append('.');
            }
            SqlUtils.SafeAppend(sql, tableName, this);
            sql.Append('(');

            // Build insert column names clause
            bool first = true;
            for (int i = 0; i < fields.Length; i++)
            {
                // Unspecified fields are left out, but i keeps counting, so parameter suffixes
                // follow the original field positions. Example: with b unspecified in a, b, c, the
                // names are field0_0 and field0_2.
                if (fields[i].DataType != DataType.Unspecified)
                {
                    if (!first)
                    {
                        sql.Append(", ");
                    }
                    sql.Append(EscapeIdentifier(fields[i].Name));
                    first = false;
                }
            }

            // Build insert value clauses
            sql.Append(") values ");

            for (int j = 0; j < rowsInBatch; j++)
            {
                if (j > 0)
                {
                    sql.Append(", ");
                }

                sql.Append('(');
                bool firstField = true;
                for (int i = 0; i < fields.Length; i++)
                {
                    if (fields[i].DataType != DataType.Unspecified)
                    {
                        if (!firstField)
                        {
                            sql.Append(", ");
                        }

                        string paramName = "field" + j.ToString() + '_' + i.ToString();

                        if (fields[i].DataType == DataType.Date)
                        {
                            sql.Append(GetDateParameterSql(paramName));
                        }
                        else if (fields[i].DataType == DataType.Boolean)
                        {
                            sql.Append(GetBooleanParameterSql(paramName));
                        }
                        else
                        {
                            sql.Append(GetParameterSql(paramName));
                        }

                        firstField = false;
                    }
                }
                sql.Append(')');
            }

            // Dialects that return generated keys from the insert statement append their clause
            // here. The default adds nothing.
            sql.Append(GetReturnIdentityClause(identityColumn));

            return sql.ToString();
        }

        /// <summary>
        /// Called even when identityColumn is null, as it is for batch inserts, so overrides must
        /// handle that case.
        /// </summary>
        protected virtual string GetReturnIdentityClause(string identityColumn)
        {
            return string.Empty;
        }

        /// <summary>
        /// Deletes by primary key inside the caller's transaction. Unlike UpdateRecord, the
        /// affected row count is not checked.
        /// </summary>
        public async Task DeleteRecord(DbTransaction transaction, string schemaName, string tableName, ColumnAndValue[] primaryKeyValues, List<DatabaseField> tableFields)
        {
            // An empty key list would leave a bare "where", so it is rejected up front.
            if (primaryKeyValues.Length == 0)
            {
                throw new ArgumentException(null, nameof(primaryKeyValues));
            }

            // Construct delete query
            StringBuilder sql = new StringBuilder();
            sql.Append("delete from ");
            SqlUtils.SafeAppend(sql, schemaName, this).Append('.');
            SqlUtils.SafeAppend(sql, tableName, this);
            sql.Append(" where ");
            for ( int i = 0; i < primaryKeyValues.Length; ++ i ) {
                if (i > 0) {
                    sql.Append(" and ");
                }
                SqlUtils.SafeAppend(sql, primaryKeyValues[i].Column, this);
                sql.Append( " = " );
                sql.Append( GetParameterSql( "param" + i.ToString() ) );
            }
            string query = sql.ToString();

            MakeConnection();
            using (DbCommand command = m_connection.CreateCommand())
            {
                command.Transaction = transaction;

                // Add parameters for all the primary key values.
                for ( int i = 0; i < primaryKeyValues.Length; ++ i ) {
                    // Each key column must appear in tableFields, because its DataType chooses the
                    // conversion.
                    int tableFieldIndex = tableFields.FindIndex( item => item.Name == primaryKeyValues[ i ].Column );
                    var valueToUse = ConvertValue(primaryKeyValues[i].Value, tableFields[tableFieldIndex].DataType, null);
                    command.Parameters.Add(CreateParameter("param" + i.ToString(), valueToUse));
                }

                // Delete the record
                command.CommandText = query;
                await command.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Drops the schema-qualified table with no existence check, so the database reports a
        /// missing table.
        /// </summary>
        public async Task DropTable(string schemaName, string tableName)
        {
            StringBuilder sql = new StringBuilder();
            sql.Append("drop table ");
            SqlUtils.SafeAppend(sql, schemaName, this).Append('.');
            SqlUtils.SafeAppend(sql, tableName, this);
            var dropSql = sql.ToString();

            MakeConnection();
            using (DbCommand command = m_connection.CreateCommand())
            {
                command.CommandText = dropSql;
                await command.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Runs ALTER TABLE ... DROP COLUMN with every name passed through SafeAppend.
        /// </summary>
        public async Task DropColumn(string schemaName, string tableName, string columnName)
        {
            StringBuilder sql = new StringBuilder();
            sql.Append("alter table ");
            SqlUtils.SafeAppend(sql, schemaName, this).Append('.');
            SqlUtils.SafeAppend(sql, tableName, this);
            sql.Append(" drop column ");
            SqlUtils.SafeAppend(sql, columnName, this);

            var sqlToRun = sql.ToString();
            MakeConnection();
            using (DbCommand command = m_connection.CreateCommand())
            {
                command.CommandText = sqlToRun;
                await command.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Dialect hook. The default empty string makes ResizeColumn do nothing.
        /// </summary>
        protected virtual string GetResizeColumnSql(SchemaObject table, string columnName, int newLength)
        {
            return string.Empty;
        }

        public async Task ResizeColumn(SchemaObject table, string columnName, int newLength)
        {
            var query = GetResizeColumnSql(table, columnName, newLength);
            // With no SQL from the dialect, no connection is opened and nothing runs.
            if (string.IsNullOrEmpty(query))
            {
                return;
            }

            MakeConnection();
            using (DbCommand command = m_connection.CreateCommand())
            {
                command.CommandText = query;
                await command.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Adds an unnamed single-column foreign key, so the database chooses the constraint name.
        /// With ON DELETE CASCADE, deleting a parent row also deletes its referencing rows.
        /// </summary>
        public virtual async Task AddRelationship(string schema, string table, string column, string foreignSchema, string foreignTable, string foreignColumn)
        {
            StringBuilder sql = new StringBuilder();
            sql.Append("alter table ");
            sql.Append(EscapeIdentifier(schema)).Append('.');
            sql.Append(EscapeIdentifier(table));
            sql.Append(" add foreign key(");
            SqlUtils.SafeAppend(sql, column, this);
            sql.Append(") references ");
            SqlUtils.SafeAppend(sql, foreignSchema, this).Append('.');
            SqlUtils.SafeAppend(sql, foreignTable, this);
            SqlUtils.SafeAppend(sql.Append( '(' ), foreignColumn, this).Append( ')' );
            sql.Append(" on delete cascade");

            var query = sql.ToString();
            MakeConnection();
            using (DbCommand command = m_connection.CreateCommand())
            {
                command.CommandText = query;
                await command.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Virtual because some dialects drop foreign keys with different syntax. The default is
        /// ALTER TABLE ... DROP CONSTRAINT.
        /// </summary>
        protected virtual string GetDropForeignKeyConstraintSql(string schema, string table, string constraint)
        {
            StringBuilder sql = new StringBuilder();
            sql.Append("alter table ");
            sql.Append(EscapeIdentifier(schema)).Append('.');
            sql.Append(EscapeIdentifier( table));
            sql.Append(" drop constraint ");
            SqlUtils.SafeAppend(sql, constraint, this);

            return sql.ToString();
        }

        public async Task DropForeignKeyConstraint(string schema, string table, string constraint)
        {
            var query = GetDropForeignKeyConstraintSql(schema, table, constraint);
            MakeConnection();
            using (DbCommand command = m_connection.CreateCommand())
            {
                command.CommandText = query;
                await command.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Repeated references to one parameter collapse to a single name, because the dictionary
        /// keeps each key once.
        /// </summary>
        public IEnumerable<string> GetUniqueParameterNames(string sql)
        {
            var parameterTokens = GetParameterTokens(sql);

            var uniqueParameterNames = new Dictionary<string, int>();
            foreach (var pt in parameterTokens)
            {
                uniqueParameterNames[pt.ParameterName] = 0;
            }
            return uniqueParameterNames.Keys;
        }

        /// <summary>
        /// Expands each multi-valued parameter into a list of new parameters, adds them to command,
        /// and returns the rewritten SQL. Single-valued and empty parameters are left in the text
        /// for the caller to bind.
        /// </summary>
        public string InsertMultiValuedParametersIntoQuery(DbCommand command, string query, Dictionary<string, ParameterValue> parameterValues)
        {
            var parameterTokens = GetParameterTokens(query);

            var rewrittenSql = new StringBuilder(query);
            // Tokens are handled from last to first, so a replacement of a different length never
            // moves the positions of tokens not yet handled.
            for ( int i = parameterTokens.Count - 1; i >= 0; -- i ) {
		        // Foreach token returned in inverse order (so we don't have to worry
		        // about shifting character indices when a replacement changes the number of characters in the string.
                string parameterName = parameterTokens[ i ].ParameterName;
                string fullParameterSql = ParameterPrefix + parameterName;
                if ( parameterValues.ContainsKey( parameterName ) ) {
                    var parameterValue = parameterValues[parameterName];
                    // A multi-valued parameter with no values keeps its original reference
                    // unchanged.
                    if (parameterValue.IsMultivalued && parameterValue.Values.Count > 0 ) {
			            // Construct replacement string containing set of values comma separated.
                        var replacement = new StringBuilder();
					    var parameterNames = new string[ parameterValue.Values.Count ];
					    for ( int j = 0; j < parameterValue.Values.Count; ++ j ) {
                            if ( j != 0 ) {
							    replacement.Append( ", " );
						    }
						
						    // add a new "command clone" parameter
						    // clone parameter names are guaranteed not to collide with existing parameters
						    parameterNames[ j ] = MakeUniqueParameterName( parameterValues, fullParameterSql + "_" + j.ToString() );
						    replacement.Append( parameterNames[ j ] );
					    }

					    // replace the original parameter reference with the clone list
					    rewrittenSql.Replace(fullParameterSql, replacement.ToString(), parameterTokens[i].Index, fullParameterSql.Length);
						
					    // then add the cloned parameters
					    for ( int j = 0; j < parameterValue.Values.Count; ++ j ) {
                            // Each generated name still carries the prefix character, exactly as
                            // it appears in the SQL.
                            command.Parameters.Add(CreateParameter(parameterNames[j], parameterValue.Values[j]));
					    }
				    }
                }
            }

            return rewrittenSql.ToString();
        }

		/// <summary>
		/// Generates a unique parameter name by adding an incrementing number to the end of
		/// the supplied candidate parameter name until success.
		/// </summary>
		private static string MakeUniqueParameterName(Dictionary<string, ParameterValue> existingParameters, string candidateName)
		{
			var suffix = 0;
			for ( ; ; ) {
				if ( !existingParameters.ContainsKey( candidateName.Substring(1) )) {
					return candidateName;
				}
				// Suffixes build up on the previous candidate. Example: ids_0 is taken, so it
				// tries ids_0_0, then ids_0_0_1, and so on.
				candidateName = candidateName + "_" + suffix.ToString();
                ++ suffix;
			}
        }

        /// <summary>
        /// Runs CREATE DATABASE on the current connection, with the name passed through SafeAppend.
        /// </summary>
        public async Task CreateDatabase(string databaseName)
        {
            StringBuilder sql = new StringBuilder("create database ");
            SqlUtils.SafeAppend(sql, databaseName, this);
            var createSql = sql.ToString();

            MakeConnection();
            using (DbCommand command = m_connection.CreateCommand())
            {
                command.CommandText = createSql;
                await command.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Create a database transaction with RLS (Row-Level Security) connection state.
        /// Each database provider implements this to set the appropriate database-specific
        /// settings that RLS policies use to filter rows.
        /// </summary>
        /// <param name="userEmail">The user's email to set in RLS state</param>
        /// <param name="rlsEnabled">Whether RLS is enabled for this connection</param>
        /// <returns>A transaction with RLS context set, or null if RLS is not supported</returns>
        public virtual Task<DbTransaction> CreateRlsTransaction(string userEmail, bool rlsEnabled)
        {
            return Task.FromResult<DbTransaction>(null);
        }

        /// <summary>
        /// Dialect hook that applies the user to an existing transaction. The default does nothing.
        /// </summary>
        public virtual Task SetRlsUser(DbTransaction transaction, string userEmail)
        {
            return Task.CompletedTask;
        }
    }
}
