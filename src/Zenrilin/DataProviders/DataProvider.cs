using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Zenrilin.Models;
using Zenrilin.Specification;

namespace Zenrilin.DataProviders;

public abstract class DataProvider : IEscapeIdentifier
{
    protected Credentials m_credentials;
    protected DbConnection m_connection;

    /// <summary>
    /// Names are lower case because ConstructUpdateSql lower-cases DbDataType before the lookup.
    /// </summary>
    private readonly HashSet<string> floatingPointTypes = new HashSet<string>
        { "float", "double", "real", "double precision", "binary_float", "binary_double" };

    protected DataProvider()
    {
    }

    // subclasses must implement this to return a simple query that returns the database version as
    // single string.
    protected abstract string GetRdbmsVersionSql();

    protected abstract void MakeConnection();

    // Returns the prefix for parameters in this RDBMS (e.g., '@' or ':').
    public abstract char ParameterPrefix { get; }

    /// Escapes an identifier to be used in context of a database identifier, e.g., table name, column name, etc.
    /// This prevents identifiers that contain spaces or reserved words from being used.
    public abstract string EscapeIdentifier(string identifier);

    /// Creates a "Parameter" object from a value, e.g., if value is a byte[] then the appropriate
    /// Parameter type is SqlBinary.
    public abstract object CreateParameter(string name, object value);

    /// Creates a query "Parameter" based on MaxLength and Precision
    public abstract object CreateQueryParameter(string name, object value);

    /// Creates a typed parameter based on the DataType.
    public abstract DbParameter CreateTypedParameter(string name, DataType dataType);

    // Returns the SQL necessary to reference a parameter, e.g., '@param1' or ':param'.
    public abstract string GetParameterSql(string name);

    // Splits sql into pieces of text and tokens (parameters).
    public abstract List<ParameterToken> GetParameterTokens(string sql);

    /// Returns true if this query result set does not modify the underlying database tables.
    public abstract bool IsReadOnlySelect(string sql, out string reason);

    // return a map of table names to Column[]
    protected abstract Task<Dictionary<string, List<Column>>> GetAllTableColumns();

    // returns an SQL statement that returns a table of all the primary Key columns in a table.
    // inputs: schema N'AdventureWorks', table N'CreditCard'
    protected abstract string GetPrimaryKeysSql();

    // Return a SQL query for all primary key columns in the database.
    // The query returns a table of three columns: ColumnName, SchemaName, TableName.
    protected abstract string GetAllPrimaryKeysSql();

    // Return a SQL query for all unique constraints in the database.
    // The query returns a table of five columns: SchemaName, TableName, ColumnName, ConstraintName, OrdinalPosition.
    protected abstract string GetAllUniqueConstraintsSql();

    // Returns the column type specification of an auto-incrementing column.
    public abstract string GetAutoIncrementSpecification(ref bool primaryKeySpecified);

    public virtual void Dispose()
    {
        CloseConnection();
    }

    public virtual bool SupportsSchemaOnly => true;
    public virtual bool SupportsOverwritePrevention => true;

    public Credentials Credentials
    {
        set => m_credentials = value;
    }

    // Returns a list of tables in the database for a given schema.
    public abstract Task<List<SchemaObject>> GetTables();

    // Returns a list of views in the database for a given schema.
    public abstract Task<List<SchemaObject>> GetViews();

    public abstract Task<List<ForeignKey>> GetForeignKeys();

    public void CloseConnection()
    {
        if (m_connection == null)
        {
            return;
        }

        m_connection.Close();
        m_connection.Dispose();
        // Clearing the field makes repeated calls do nothing, including Dispose after an explicit
        // close.
        m_connection = null;
    }

    public async Task<string> GetRdbmsVersion()
    {
        MakeConnection();
        var result = await ExecuteScalarQuery(m_connection, GetRdbmsVersionSql());
        // The version query must return a row, since a null result throws here. DBNull gives an
        // empty string.
        return result.ToString();
    }

    public virtual DbCommand CreateCommand()
    {
        MakeConnection();
        return m_connection.CreateCommand();
    }

    public DbTransaction CreateTransaction()
    {
        MakeConnection();
        return m_connection.BeginTransaction();
    }

    public virtual string BuildSchemaOnlyQuery(string sql)
    {
        return sql;
    }

    public virtual async Task<Dictionary<string, List<string>>> GetAllPrimaryKeyColumns()
    {
        MakeConnection();
        await using DbCommand command = m_connection.CreateCommand();
        command.CommandText = GetAllPrimaryKeysSql();
        await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
        var primaryKeyColumns = new Dictionary<string, List<string>>();
        while (reader.Read())
        {
            string columnName = reader.GetString(0);
            string schemaName = reader.GetString(1);
            string tableName = reader.GetString(2);
            // The "schema.table" key format must match the keys of GetAllTableColumns, since
            // ConstructDDL looks both up with the same string. Columns keep the order in which
            // rows arrive.
            string key = schemaName + "." + tableName;

            if (!primaryKeyColumns.ContainsKey(key))
                primaryKeyColumns[key] = new List<string>();

            primaryKeyColumns[key].Add(columnName);
        }

        await reader.CloseAsync().ConfigureAwait(false);

        return primaryKeyColumns;
    }

    public virtual async Task<List<string>> GetTablePrimaryKeyColumns(string schema, string table)
    {
        MakeConnection();
        await using DbCommand command = m_connection.CreateCommand();
        command.CommandText = GetPrimaryKeysSql();
        // The names "schema" and "tablename" must match the parameters that GetPrimaryKeysSql
        // refers to.
        command.Parameters.Add(CreateParameter("schema", schema));
        command.Parameters.Add(CreateParameter("tablename", table));

        await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
        List<string> primaryKeyColumns = new List<string>();
        while (reader.Read())
        {
            string columnName = reader.GetString(0);
            primaryKeyColumns.Add(columnName);
        }

        await reader.CloseAsync().ConfigureAwait(false);

        return primaryKeyColumns;
    }

    // This is overriden to be database specific
    protected virtual string GetRowLimitPrefixSql(int maxRows)
    {
        return string.Empty;
    }

    // This is overriden to be database specific
    protected virtual string GetRowLimitPostfixSql(int maxRows)
    {
        return string.Empty;
    }

    // Creates a simple select query from a table. This is used by our system when you select
    // a table and preview it.
    public string BuildTableQuery(string schema, string table, List<string> columns,
        bool distinct, int maxRows)
    {
        var sql = new StringBuilder();
        sql.Append("select ");
        if (distinct)
        {
            sql.Append("distinct ");
        }

        // The limit prefix is placed after "distinct", giving "select distinct <prefix> ...". A
        // maxRows of zero or less applies no limit.
        if (maxRows > 0)
        {
            string rowLimitPrefixSql = GetRowLimitPrefixSql(maxRows);
            if (!string.IsNullOrEmpty(rowLimitPrefixSql))
            {
                sql.Append(rowLimitPrefixSql).Append(' ');
            }
        }

        if (columns is not { Count: > 0 })
        {
            sql.Append('*');
        }
        else
        {
            for (int i = 0; i < columns.Count; i++)
            {
                if (i > 0)
                {
                    sql.Append(", ");
                }

                SqlUtils.SafeAppend(sql, columns[i], this);
            }
        }

        sql.Append(" from ");
        sql.Append(EscapeIdentifier(schema));
        sql.Append('.');
        sql.Append(EscapeIdentifier(table));
        if (distinct && columns is { Count: > 0 })
        {
            // With distinct, rows whose first listed column is null are dropped. Columns [City],
            // distinct and no limit give "select distinct City from s.t where City is not null".
            // Without columns, no filter is added.
            SqlUtils.SafeAppend(sql.Append(" where "), columns[0], this).Append(" is not null");
        }

        if (maxRows > 0)
        {
            // n.b. some systems don't limit rows before an order clause, instead they require the
            // limit clause be placed after the end of the entire query. We resolve this in the
            // GetRowLimitPostfixSql method, which databases can override.
            string rowLimitPostfixSql = GetRowLimitPostfixSql(maxRows);
            if (!string.IsNullOrEmpty(rowLimitPostfixSql))
            {
                // The postfix goes after the where clause, at the very end of the statement.
                sql.Append(' ').Append(rowLimitPostfixSql);
            }
        }

        return sql.ToString();
    }

    // Creates a single row query from a table. This is used for the "drill down"
    // feature which displays one record.
    public string BuildRecordQuery(string schema, string table,
        List<string> columns, string[] keyColumns, string[] parameterNames)
    {
        var sql = new StringBuilder();
        sql.Append("select ");
        if (columns is not { Count: > 0 })
        {
            sql.Append('*');
        }
        else
        {
            for (int i = 0; i < columns.Count; i++)
            {
                if (i > 0)
                {
                    sql.Append(", ");
                }

                SqlUtils.SafeAppend(sql, columns[i], this);
            }
        }

        sql.Append(" from ");
        sql.Append(EscapeIdentifier(schema));
        sql.Append('.');
        sql.Append(EscapeIdentifier(table));
        sql.Append(" where ");
        // keyColumns and parameterNames pair up by position, so parameterNames needs at least as
        // many entries. At least one key column is needed to complete the where clause. Keys [Id,
        // Line] with names [p0, p1] and prefix '@' give "where Id = @p0 and Line = @p1".
        for (int i = 0; i < keyColumns.Length; i++)
        {
            if (i != 0)
            {
                sql.Append(" and ");
            }

            SqlUtils.SafeAppend(sql, keyColumns[i], this);
            sql.Append(" = ");
            sql.Append(GetParameterSql(parameterNames[i]));
        }

        return sql.ToString();
    }

    // execute a query that returns a single result set that is expected to have a single column
    public static async Task<List<string>> ExecuteStringCollectionQuery(DbConnection connection, string query)
    {
        await using DbCommand command = connection.CreateCommand();
        command.CommandText = query;
        await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
        List<string> items = new List<string>();
        while (reader.Read())
        {
            // The first column must hold non-null strings; DBNull or other types throw
            // InvalidCastException.
            items.Add((string)reader.GetValue(0));
        }

        await reader.CloseAsync().ConfigureAwait(false);

        return items;
    }

    // execute a query that returns a scalar result
    public static async Task<object> ExecuteScalarQuery(DbConnection connection, string query)
    {
        await using DbCommand command = connection.CreateCommand();
        command.CommandText = query;
        // ADO.NET returns null when there is no row and DBNull when the first value is null.
        return await command.ExecuteScalarAsync();
    }

    #region Get Database Information

    // helper method wrapping SQL commands that retrieve schema/table names
    protected async Task<List<SchemaObject>> GetSchemaObjects(string query,
        SchemaObjectType schemaObjectType)
    {
        MakeConnection();
        var schemaObjects = new List<SchemaObject>();
        await using DbCommand command = m_connection.CreateCommand();
        command.CommandText = query;
        await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
        while (await reader.ReadAsync())
        {
            string schema = reader.GetString(0);
            string name = reader.GetString(1);
            schemaObjects.Add(new SchemaObject(schema, name, schemaObjectType));
        }

        await reader.CloseAsync().ConfigureAwait(false);

        return schemaObjects;
    }

    // Helper method wrapping SQL commands that retrieve foreign key relationships
    // CreditCard.CardNumber -> CreditCard.CardTypeID
    protected async Task<List<ForeignKey>> GetForeignKeys(string query)
    {
        MakeConnection();
        var foreignKeys = new List<ForeignKey>();
        await using (DbCommand command = m_connection.CreateCommand())
        {
            command.CommandText = query;
            await using (DbDataReader reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
            {
                while (await reader.ReadAsync())
                {
                    // some databases return null sometimes
                    string constraintName = reader.GetString(0);
                    string schema = reader.GetString(1);
                    string tableName = reader.GetString(2);
                    string columnName = reader.GetString(3);
                    string foreignSchema = reader.GetString(4);
                    string foreignTable = reader.GetString(5);
                    // Only the referenced column may be null; a null in any of the first six
                    // columns throws from GetString.
                    string foreignColumn = reader.IsDBNull(6) ? null : reader.GetString(6);

                    var fk = new ForeignKey(constraintName, schema, tableName, columnName,
                        foreignSchema, foreignTable, foreignColumn);
                    foreignKeys.Add(fk);
                }
            }
        }

        // For unnamed foreign keys, if the foreign table has only one primary key column, assume it refers
        // to that.
        foreach (var foreignKey in foreignKeys)
        {
            if (foreignKey.ForeignColumn == null)
            {
                // One extra key query runs for each foreign key without a referenced column. When
                // the referenced table has zero or several key columns, ForeignColumn stays null.
                List<string> foreignPrimaryKeyColumns = await GetTablePrimaryKeyColumns(
                    foreignKey.ForeignSchema, foreignKey.ForeignTable).ConfigureAwait(false);
                if (foreignPrimaryKeyColumns.Count == 1)
                {
                    foreignKey.ForeignColumn = foreignPrimaryKeyColumns[0];
                }
            }
        }

        // Detect 1-1 relationships and mark ForeignKey objects with IsUnique = true
        if (foreignKeys.Count > 0)
        {
            // Skipping this when the list is empty avoids the unique constraint query.
            await DetectOneToOneRelationships(foreignKeys);
        }

        return foreignKeys;
    }

    // Helper method wrapping SQL commands that retrieve unique constraints
    private async Task<List<UniqueConstraint>> GetUniqueConstraints()
    {
        MakeConnection();
        await using DbCommand command = m_connection.CreateCommand();
        command.CommandText = GetAllUniqueConstraintsSql();
        
        // Rows are merged by constraint name alone. The schema and table of the first row seen for
        // a name are kept, and columns are added in row order.
        var constraintDict = new Dictionary<string, UniqueConstraint>();
        await using (DbDataReader reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
        {
            while (await reader.ReadAsync())
            {
                string schemaName = reader.GetString(0);
                string tableName = reader.GetString(1);
                string columnName = reader.GetString(2);
                string constraintName = reader.GetString(3);

                // Get or create UniqueConstraint object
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

                // Add column to the constraint
                constraint.AddColumn(columnName);
            }

            await reader.CloseAsync().ConfigureAwait(false);
        }

        return constraintDict.Values.ToList();
    }

    // Detect 1-1 relationships based on unique constraints matching foreign key columns
    // This method modifies the ForeignKey objects in place, setting IsUnique = true where appropriate
    private async Task DetectOneToOneRelationships(List<ForeignKey> foreignKeys)
    {
        // Group foreign keys by constraint name for multi-column constraints
        var constraintDict = foreignKeys
            .GroupBy(fk => fk.ConstraintName)
            .ToDictionary(g => g.Key, g => g.ToList());
        
        // Get unique constraints
        var uniqueConstraints = await GetUniqueConstraints();
        
        // For each foreign key constraint, check if there's a matching unique constraint
        foreach (var fkConstraintGroup in constraintDict.Values)
        {
            // IsUnique is set on every row of a constraint group or on none of them.
            if (HaveUniqueConstraint(fkConstraintGroup, uniqueConstraints, out string matchingConstraintName))
            {
                // Mark all foreign keys in this constraint as unique
                foreach (var fk in fkConstraintGroup)
                {
                    fk.IsUnique = true;
                }
            }
        }
    }
    
    // Check if a foreign key constraint has a matching unique constraint
    // This handles both single and multi-column foreign key constraints
    private static bool HaveUniqueConstraint(List<ForeignKey> foreignKeysForConstraint, 
        List<UniqueConstraint> uniqueConstraints, out string matchingConstraintName)
    {
        matchingConstraintName = null;

        // An empty group has no table to compare against and never matches.
        if (!foreignKeysForConstraint.Any())
            return false;

        // Get the first foreign key to determine the table
        var firstFk = foreignKeysForConstraint.First();
        
        // Get all columns in this foreign key constraint
        var fkColumnNames = foreignKeysForConstraint.Select(fk => fk.Column).ToList();

        // Try to match all columns at once (covers both single and multi-column constraints)
        var candidateConstraints = uniqueConstraints
            .Where(uc => string.Equals(uc.SchemaName, firstFk.Schema, StringComparison.OrdinalIgnoreCase) &&
                         string.Equals(uc.TableName, firstFk.Table, StringComparison.OrdinalIgnoreCase))
            .ToList();

        // Only unique constraints on the foreign key's own table are candidates, with schema and
        // table compared case-insensitively.
        foreach (var uniqueConstraint in candidateConstraints)
        {
            // Check if column counts match and all columns are present
            if (uniqueConstraint.ColumnNames.Count == fkColumnNames.Count)
            {
                // Equal counts plus every foreign key column appearing in the constraint make the
                // two column sets match in any order. A key on (A, B) matches unique (B, A) but
                // neither unique (A) nor unique (A, B, C).
                bool allColumnsMatch = fkColumnNames.All(col =>
                    uniqueConstraint.ColumnNames.Any(ucCol => 
                        string.Equals(col, ucCol, StringComparison.OrdinalIgnoreCase)));
                
                if (allColumnsMatch)
                {
                    matchingConstraintName = uniqueConstraint.ConstraintName;
                    return true;
                }
            }
        }

        return false;
    }

    public async Task<List<SchemaObject>> GetTablesAndViews()
    {
        var tablesAndViews = new List<SchemaObject>();

        // tables and views don't have the same columns in information_schema, so we
        // do them in two separate queries.

        // Add the Table objects to the TablesAndViews list.
        List<SchemaObject> tables = await GetTables().ConfigureAwait(false);
        // Tables come before views in the result.
        tablesAndViews.AddRange(tables);

        // Add the View objects to the TablesAndViews list.
        List<SchemaObject> views = await GetViews().ConfigureAwait(false);
        tablesAndViews.AddRange(views);

        return tablesAndViews;
    }

    #endregion

    #region Table data manipulation

    // copy records from one table to another (or the same) table in the same database.
    public async Task<int> CopyTable(TableCopyMapping mapping)
    {
        var sql = new StringBuilder();
        var destColumns = mapping.Columns.Select(c => EscapeIdentifier(c.DestColumn));
        var sourceColumns = mapping.Columns.Select(c => EscapeIdentifier(c.SourceColumn));
        
        // Add batch tag column if specified
        if (!string.IsNullOrEmpty(mapping.BatchTagColumn) && !string.IsNullOrEmpty(mapping.BatchTag))
        {
            // The tag column is added here and its parameter is added to the select list under the
            // same condition, so both lists keep the same length; columns pair by position.
            // Columns A→X and B→Y with tag column Batch give "INSERT INTO d.t (X, Y, Batch) SELECT
            // A, B, @batchTag FROM s.t" for prefix '@'.
            destColumns = destColumns.Append(EscapeIdentifier(mapping.BatchTagColumn));
        }
        
        sql.Append($"INSERT INTO {EscapeIdentifier(mapping.DestSchema)}.{EscapeIdentifier(mapping.DestTable)} ({string.Join(", ", destColumns)})");
        sql.Append(" SELECT ");
        sql.Append(string.Join(", ", sourceColumns));
        
        // Add batch tag value if specified
        if (!string.IsNullOrEmpty(mapping.BatchTagColumn) && !string.IsNullOrEmpty(mapping.BatchTag))
        {
            sql.Append(", ").Append(GetParameterSql("batchTag"));
        }
        
        sql.Append($" FROM {EscapeIdentifier(mapping.SourceSchema)}.{EscapeIdentifier(mapping.SourceTable)}");

        MakeConnection();
        using DbCommand command = m_connection.CreateCommand();
        command.CommandText = sql.ToString();
        
        // Add parameter for batch tag if specified
        if (!string.IsNullOrEmpty(mapping.BatchTagColumn) && !string.IsNullOrEmpty(mapping.BatchTag))
        {
            command.Parameters.Add(CreateParameter("batchTag", mapping.BatchTag));
        }
        
        return await command.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    // creates columns clause for CREATE TABLE and ALTER TABLE statements

    private string ConstructColumnsClause(List<Column> columns, List<string> primaryKeyColumns, bool securityCheck)
    {
        // Each definition goes on its own line, with the DDL first and an optional "--" comment
        // after it. The comma goes before the comment because the database ignores everything
        // after "--" on that line. The comment ends at the newline, or at the "\n)" callers append
        // after the last line. Example: "  Id int not null, -- Key: Row id\n  primary key (Id)".
        var columnDefinitions = new List<(string ddl, string comment)>();
        bool isPrimaryKeySet = false;
        foreach (var column in columns)
        {
            // Columns of Unknown type and excluded columns are left out of the DDL altogether.
            if (column.DataType != DataType.Unknown && !column.IsExcluded)
            {
                var sql = new StringBuilder();
                // column name
                if (securityCheck)
                {
                    SqlUtils.SafeAppend(sql, column.Name, this);   // validates column name against SQL injection
                }
                else
                {
                    SqlUtils.UnsafeAppend(sql, column.Name, this); // create schema-only versions of the tables
                }
                sql.Append(' ');

                // data type
                if (!string.IsNullOrEmpty(column.DbDataType))
                {
                    // An explicit DbDataType takes precedence over IsIdentity, so a column with
                    // both gets no auto-increment specification.
                    sql.Append(BuildDbDataTypeSpec(column));
                }
                else if (column.IsIdentity)
                {
                    // GetAutoIncrementSpecification may set the isPrimaryKeySet flag
                    sql.Append(GetAutoIncrementSpecification(ref isPrimaryKeySet));
                }
                else
                {
                    sql.Append(ReverseMapDataType(column.DataType, column.MaxLength,
                        column.Precision, column.Scale));
                }

                // nullability
                if (!column.IsNullable)
                {
                    sql.Append(" not null");
                }

                columnDefinitions.Add((sql.ToString(), BuildSemanticComment(column.BusinessName, column.Description)));
            }
        }

        // primary key
        if (!isPrimaryKeySet && primaryKeyColumns != null && primaryKeyColumns.Count > 0)
        {
            // When an identity specification has already declared the key, no separate primary key
            // clause is added, so the key is not declared twice. A null or empty key list adds
            // nothing.
            var primaryKeyClause = new StringBuilder();
            primaryKeyClause.Append("primary key (");
            if (securityCheck)
            {
                SqlUtils.SafeAppendList(primaryKeyClause, primaryKeyColumns, this);
            }
            else
            {
                SqlUtils.UnsafeAppendList(primaryKeyClause, primaryKeyColumns, this);
            }

            primaryKeyClause.Append(')');

            // The key clause has no comment; the empty string keeps its layout the same as a
            // column's.
            columnDefinitions.Add((primaryKeyClause.ToString(), string.Empty));
        }

        var columnsClause = new StringBuilder();
        for (int i = 0; i < columnDefinitions.Count; i++)
        {
            columnsClause.Append("  ");
            columnsClause.Append(columnDefinitions[i].ddl);
            if (i < columnDefinitions.Count - 1)
            {
                columnsClause.Append(',');
            }
            
            columnsClause.Append(columnDefinitions[i].comment);
            if (i < columnDefinitions.Count - 1)
            {
                columnsClause.Append('\n');
            }
        }

        return columnsClause.ToString();
    }

    /// <summary>
    /// Carriage returns and line feeds become spaces, because a line break would end the "--"
    /// comment and the rest would be read as SQL. Business name "Customer" and description "Person
    /// who buys" give " -- Customer: Person who buys". With neither, the result is empty.
    /// </summary>
    private static string BuildSemanticComment(string businessName, string description)
    {
        if (!string.IsNullOrEmpty(businessName) || !string.IsNullOrEmpty(description))
        {
            var comment = new StringBuilder();
            comment.Append(" -- ");
            if (!string.IsNullOrEmpty(businessName))
            {
                businessName = businessName.Replace('\r', ' ').Replace('\n', ' ');
                comment.Append(businessName);
                if (!string.IsNullOrEmpty(description))
                {
                    comment.Append(": ");
                }
            }

            if (!string.IsNullOrEmpty(description))
            {
                description = description.Replace('\r', ' ').Replace('\n', ' ');
                comment.Append(description);
            }

            // add a comment about the businessName and/or description
            return comment.ToString();
        }

        // no comment to add
        return string.Empty;
    }

    // Returns a database specific type name and optional type parameters
    protected virtual string BuildDbDataTypeSpec(Column c)
    {
        // The type name is lower-cased, and the listed types get their length or precision and
        // scale. varchar with MaxLength 50 gives "varchar(50)". decimal with precision 10 and
        // scale 2 gives "decimal(10, 2)". char with MaxLength 0 gives plain "char". Other names
        // come back lower-cased with no size.
        var dbDataType = c.DbDataType.ToLower();

        string dbDataTypeSpec = dbDataType switch
        {
            "varchar" => $"varchar({c.MaxLength})",
            "nvarchar" => $"nvarchar({c.MaxLength})",
            "varchar2" => $"varchar2({c.MaxLength})",
            "nvarchar2" => $"nvarchar2({c.MaxLength})",
            "character varying" => $"character varying({c.MaxLength})",
            "decimal" => $"decimal({c.Precision}, {c.Scale})",
            "number" => $"number({c.Precision}, {c.Scale})",
            "char" when c.MaxLength > 0 => $"char({c.MaxLength})",
            _ => dbDataType
        };

        return dbDataTypeSpec;
    }

    // create a table
    public async Task CreateTable(string tableName, Column[] columns, string primaryKeyColumnName)
    {
        // When no column is flagged IsPrimaryKey and primaryKeyColumnName is given, an integer
        // identity column of that name is appended last and used as the key. With neither, the
        // table gets no primary key. The table name is not schema-qualified.
        var allColumns = columns.ToList();

        var primaryKeyColumns = new List<string>();
        
        // iterate through the columns to build a list of our primary key columns.
        foreach (var c in allColumns)
            if (c.IsPrimaryKey)
                primaryKeyColumns.Add(c.Name);

        // If we don't have a primary key, create one.
        if (primaryKeyColumns.Count == 0 && !string.IsNullOrEmpty(primaryKeyColumnName))
        {
            // Add an ID column to the end of the column list.
            var idColumn = new Column
            {
                Name = primaryKeyColumnName,
                DataType = DataType.Integer,
                IsIdentity = true
            };
            allColumns.Add(idColumn);
            primaryKeyColumns.Add(idColumn.Name);
        }

        // build the DDL - Data Definition Language
        var sql = new StringBuilder();
        sql.Append("create table ");
        sql = SqlUtils.SafeAppend(sql, tableName, this).Append('\n');
        sql.Append("(\n");

        // security check OK
        sql.Append(ConstructColumnsClause(allColumns, primaryKeyColumns, true));

        sql.Append("\n)");

        var createTableSql = sql.ToString();

        MakeConnection();
        using DbCommand command = m_connection.CreateCommand();
        command.CommandText = createTableSql;
        await command.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    // Creates a table from the specified parameters. Intended to be called by ConstructDDL and ConstructSemanticLayerDDL
    private string ConstructTableDDL(string schemaName, string tableName, Column[] columns,
        List<string> primaryKeyColumns, string businessName, string description)
    {
        var sql = new StringBuilder();
        sql.Append("create table ");
        SqlUtils.SafeAppend(sql, schemaName, this);
        sql.Append('.');
        SqlUtils.SafeAppend(sql, tableName, this).Append(' ');
        sql.Append(BuildSemanticComment(businessName, description)).Append('\n');
        sql.Append("(\n");

        // Passing false sends names through UnsafeAppend. The result is returned as script text,
        // not executed here.
        sql.Append(ConstructColumnsClause(columns.ToList(), primaryKeyColumns, false));
        sql.Append("\n)");

        return sql.ToString();
    }

    // Creates a SQL script creating tables and foreign keys, from table, column and foreign key information
    // taken from the database. Note that this does not preserve data, only structure.
    public string ConstructDDL(List<SchemaObject> tables, Dictionary<string, List<Column>> allTableColumns,
        Dictionary<string, List<string>> allPrimaryKeyColumns, List<ForeignKey> foreignKeys)
    {
        // A table is written when allTableColumns holds an entry under "schema.name". A table with
        // no entry in allPrimaryKeyColumns, such as one without a primary key in GetAllTablesDDL,
        // is written without a primary key clause. BuildSemanticLayerDDL gives every table an
        // entry, so all its tables are written.
        var sb = new StringBuilder();
        foreach (SchemaObject table in tables)
        {
            string key = table.Schema + "." + table.ObjectName;
            if (allTableColumns.ContainsKey(key))
            {
                var columns = allTableColumns[key];
                {
                    allPrimaryKeyColumns.TryGetValue(key, out var primaryKeyColumns);

                    string tableDDL = ConstructTableDDL(table.Schema, table.ObjectName, columns.ToArray(),
                        primaryKeyColumns, table.BusinessName, table.Description);
                    sb.Append(tableDDL);
                    // GO is supported by SQL Server (T-SQL) and SQLite, but not PostgreSQL or Oracle
                    // Using a semicolon to end the DDL satisfies all four database systems.
                    sb.Append(";\n\n");
                }
            }
        }

        // Group foreign keys by schema and constraint to handle multi-column foreign keys
        var constraintGroups = new Dictionary<string, List<ForeignKey>>();
        foreach (var fk in foreignKeys)
        {
            // Rows of a multi-column key are grouped by schema and constraint name. Column order
            // follows foreignKeys, and referenced columns are listed in the same order so
            // positions pair up.
            string constraintKey = fk.Schema + "." + fk.ConstraintName;
            if (!constraintGroups.TryGetValue(constraintKey, out var group))
            {
                group = new List<ForeignKey>();
                constraintGroups[constraintKey] = group;
            }
            group.Add(fk);
        }

        foreach (string constraintName in constraintGroups.Keys)
        {
            var fkColumns = constraintGroups[constraintName];
            var columnList = new List<string>();
            var foreignColumnList = new List<string>();
            bool isSemantic = false;
            bool isUnique = false;

            foreach (var fk in fkColumns)
            {
                // IsSemantic and IsUnique are taken from the last row of each group.
                isSemantic = fk.IsSemantic;
                isUnique = fk.IsUnique;
                columnList.Add(fk.Column);
                foreignColumnList.Add(fk.ForeignColumn);
            }

            if (isSemantic)
            {
                sb.Append("-- SOFT RELATIONSHIP\n");
            }

            if (isUnique)
            {
                sb.Append("-- one-to-one relationship\n");
            }

            sb.Append("alter table ");
            SqlUtils.UnsafeAppend(sb, fkColumns[0].Schema, this).Append('.');
            SqlUtils.UnsafeAppend(sb, fkColumns[0].Table, this);
            sb.Append(" add constraint ");
            sb.Append(fkColumns[0].ConstraintName);
            sb.Append('\n');
            sb.Append("foreign key (");
            SqlUtils.UnsafeAppendList(sb, columnList, this);
            sb.Append(")\n");
            sb.Append("references ");
            SqlUtils.UnsafeAppend(sb, fkColumns[0].ForeignSchema, this).Append('.');
            SqlUtils.UnsafeAppend(sb, fkColumns[0].ForeignTable, this);
            sb.Append(" (");
            SqlUtils.UnsafeAppendList(sb, foreignColumnList, this);
            sb.Append(");");
            sb.Append("\n\n");
        }

        return sb.ToString();
    }

    /// Returns a SQL script describing all the tables (but not views), suitable for execution as DDL.
    public async Task<string> GetAllTablesDDL()
    {
        List<SchemaObject> tables = await GetTables().ConfigureAwait(false);

        // map all of the table columns into a dictionary keyed by table
        Dictionary<string, List<Column>> allTableColumns = await GetAllTableColumns();

        // map all primary key columns into a dictionary keyed by table
        Dictionary<string, List<string>> allPrimaryKeyColumns = await GetAllPrimaryKeyColumns();

        // map all foreign key columns into a list of objects, one per pair of columns (KeyA, KeyB).
        // CreditCard.CardNumber -> CreditCard.CardTypeID
        List<ForeignKey> foreignKeys = await GetForeignKeys();

        return ConstructDDL(tables, allTableColumns, allPrimaryKeyColumns, foreignKeys);
    }

    // Builds a SQL script describing the semantic layer tables, suitable for execution as DDL.
    public string BuildSemanticLayerDDL(List<SemanticTable> tables, List<ForeignKey> foreignKeys)
    {
        // Convert SemanticTables to SchemaObjects for compatibility
        var semanticTables = tables.Select(t => new SchemaObject
        {
            Schema = t.Schema,
            ObjectName = t.Name,
            BusinessName = t.BusinessName,
            Description = t.Description
        });
        
        // Build columns dictionary from SemanticTables
        var allTableColumns = tables.ToDictionary(
            t => t.Schema + "." + t.Name,
            t => t.Columns ?? new List<Column>());
        
        // Build primary keys dictionary from SemanticTables
        var allPrimaryKeyColumns = tables.ToDictionary(
            t => t.Schema + "." + t.Name,
            t => t.PrimaryKeyColumns ?? new List<string>());
        
        // The ToDictionary calls above throw ArgumentException when two tables share schema and
        // name. Null column or key lists become empty lists, so such tables are still written,
        // just without a primary key clause.
        return ConstructDDL(semanticTables.ToList(), allTableColumns, allPrimaryKeyColumns, foreignKeys);
    }

    public async Task AddColumn(string schemaName, string tableName, Column column)
    {
        var sql = new StringBuilder();
        sql.Append("alter table ");
        SqlUtils.SafeAppend(sql, schemaName, this).Append('.');
        SqlUtils.SafeAppend(sql, tableName, this);
        sql.Append(" add ");
        SqlUtils.SafeAppend(sql, column.Name, this).Append(' ');
        sql.Append(ReverseMapDataType(column.DataType, column.MaxLength, column.Precision,
            column.Scale));
        var addColumnSql = sql.ToString();

        MakeConnection();
        using DbCommand command = m_connection.CreateCommand();
        command.CommandText = addColumnSql;
        await command.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    protected abstract string ReverseMapDataType(DataType dataType, long maxLength,
        int precision, int scale);

    public virtual string GetDateParameterSql(string parameterName)
    {
        return GetParameterSql(parameterName);
    }

    public virtual string GetBooleanParameterSql(string parameterName)
    {
        return GetParameterSql(parameterName);
    }

    public async Task InsertRecords(string schema, string tableName, DatabaseField[] fields, List<string[]> records, bool firstRowIsHeader, string culture, Func<int, Task> progressCallback)
    {
        const int batchSize = 10; // Process records in batches
        
        MakeConnection();
        // An unknown culture name throws before anything is inserted. The culture is used only for
        // parsing dates.
        var cultureInfo = CultureInfo.GetCultureInfo(culture);
        
        int dataRowOffset = firstRowIsHeader ? 1 : 0;
        int currentIndex = dataRowOffset;

        while (currentIndex < records.Count)
        {
            // The last batch takes what is left: 25 records after a header row give batches of 10,
            // 10 and 4.
            int currentBatchSize = Math.Min(batchSize, records.Count - currentIndex);
            await InsertBatch(schema, tableName, fields, records, currentIndex, currentBatchSize, cultureInfo);
            
            currentIndex += currentBatchSize;
            // Progress counts data rows done, with the header excluded; the case above reports 10,
            // 20 and 24. With only a header row the loop never runs and the callback is never
            // called.
            if (progressCallback != null)
                await progressCallback(currentIndex - dataRowOffset);
        }
    }

    private async Task InsertBatch(string schema, string tableName, DatabaseField[] fields, 
        List<string[]> records, int startIndex, int batchSize, CultureInfo cultureInfo)
    {
        // Each batch runs as its own command on the open connection with no transaction set. Rows
        // from earlier batches therefore stay inserted if a later batch fails.
        using var command = m_connection.CreateCommand();
        
        // Build the SQL with multiple value sets on one insert statement
        command.CommandType = System.Data.CommandType.Text;
        command.CommandText = ConstructInsertSql(schema, tableName, fields, null, batchSize);

        // Add parameters for each record in the batch
        for (int batchIndex = 0; batchIndex < batchSize; batchIndex++)
        {
            // Parameters for every row of the batch are created before any value is set. Their
            // names must equal those ConstructInsertSql wrote, including the gaps left by Unknown
            // fields.
            for (int fieldIndex = 0; fieldIndex < fields.Length; fieldIndex++)
            {
                if (fields[fieldIndex].DataType != DataType.Unknown)
                {
                    var parameter = CreateTypedParameter(
                        "field" + batchIndex + "_" + fieldIndex, 
                        fields[fieldIndex].DataType);
                    command.Parameters.Add(parameter);
                }
            }
        }

        // Populate parameter values
        for (int batchIndex = 0; batchIndex < batchSize; batchIndex++)
        {
            // Each record needs at least as many entries as there are fields; a shorter row throws
            // on the index.
            var record = records[startIndex + batchIndex];
            
            for (int fieldIndex = 0; fieldIndex < fields.Length; fieldIndex++)
            {
                if (fields[fieldIndex].DataType != DataType.Unknown)
                {
                    object value;

                    if (Zenrilin.Models.Utils.IsDateDataType(fields[fieldIndex].DataType))
                    {
                        // do not invoke TryParse if value is empty; it will produce today's date,
                        // which is not what we intend.
                        if (string.IsNullOrWhiteSpace(record[fieldIndex]))
                        {
                            value = DBNull.Value;
                        }
                        else
                        {
                            // Dates are parsed with the caller's culture. Text that fails to parse
                            // is stored as null instead of raising an error.
                            if (DateTime.TryParse(record[fieldIndex], cultureInfo, out DateTime result))
                            {
                                value = result;
                            }
                            else
                            {
                                value = DBNull.Value;
                            }
                        }
                    }
                    else if (fields[fieldIndex].DataType == DataType.Real && !string.IsNullOrWhiteSpace(record[fieldIndex]))
                    {
                        // Read as the field type detector reads it: a comma is no group separator,
                        // so "1,5" is refused rather than stored as 15.
                        value = double.Parse(record[fieldIndex], NumberStyles.Float, CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        // Other values go through ConvertValue, which parses numbers with the
                        // invariant culture whatever culture was passed in.
                        value = ConvertValue(record[fieldIndex], fields[fieldIndex].DataType, null);
                    }
                    
                    command.Parameters[GetParameterSql("field" + batchIndex + "_" + fieldIndex)].Value = value;
                }
            }
        }

        // Execute the batch insert
        int rowCount = await command.ExecuteNonQueryAsync();

        // Verify that we inserted the expected number of rows
        if (rowCount != batchSize)
        {
            // A multi-row insert must report one affected row per record. Any other count stops
            // the import, and later batches are not attempted.
            throw new System.ApplicationException(
                $@"Failed to insert rows into ""{tableName}"". Expected {batchSize} but inserted {rowCount}");
        }
    }

    public virtual string StringLiteral(string value)
    {
        // Single quotes are doubled inside an N-prefixed literal, so O'Brien becomes N'O''Brien'.
        // A null value throws.
        return "N'" + value.Replace("'", "''") + "'";
    }

    public virtual object ConvertBoolValue(bool value)
    {
        return value;
    }

    public virtual object ConvertDateValue(object value, DataType dataType, Column column)
    {
        // Blank text becomes null here, not DBNull. ConvertValue has already turned blank text
        // into DBNull before calling this.
        if (value is string sValue && string.IsNullOrWhiteSpace(sValue))
        {
            return null;
        }

        // default date time format: 2023-04-23T14:03:40
        var format = "yyyy-MM-ddTHH:mm:ss";
        if (value is DateTime time)
        {
            return time.ToString(format, CultureInfo.InvariantCulture);
        }

        // Other input is converted with the invariant culture, and the format drops fractional
        // seconds. For example, 14:03:40.750 on 23 April 2023 becomes "2023-04-23T14:03:40".
        return Convert.ToDateTime(value, CultureInfo.InvariantCulture).ToString(format, CultureInfo.InvariantCulture);
    }

    // ConvertValue will convert a string value to a DoubleType, LongType, StringType, DateType or BoolType.
    // not to be confused with GetParameterValue, which invokes CreateQueryParameter after ConvertValue, to DBTypes.

    private object ConvertValue(object value, DataType dataType, Column tableColumn)
    {
        // Converts a raw value for binding, and null becomes DBNull for every type. Empty or
        // whitespace text becomes DBNull for most types. String keeps "" so it can be written and
        // compared as an empty string, and the default case turns only empty text into DBNull.
        if (value == null)
        {
            return DBNull.Value;
        }

        switch (dataType)
        {
            case DataType.Text:
                // strings are passed through unchanged
                return value.ToString();
            case var _ when Zenrilin.Models.Utils.IsDateDataType(dataType):
                // set the value to DBNull.Value if it's empty.
                if (string.IsNullOrWhiteSpace(value.ToString()))
                {
                    return DBNull.Value;
                }

                return ConvertDateValue(value, dataType, tableColumn);

            case DataType.Bool:
                // if value is a native C# bool, won't need parsing.
                if (value is bool)
                {
                    return ConvertBoolValue((bool)value);
                }
                else
                {
                    var sBoolValue = value.ToString().ToLowerInvariant();
                    if (string.IsNullOrWhiteSpace(sBoolValue))
                    {
                        return DBNull.Value;
                    }

                    // After lower-casing, any text not in FieldTypeDetector.trueValues is stored
                    // as false, not rejected.
                    return ConvertBoolValue(FieldTypeDetector.trueValues.Contains(sBoolValue));
                }
            case DataType.Integer or DataType.Real:
                if (string.IsNullOrWhiteSpace(value.ToString()))
                {
                    return DBNull.Value;
                }

                if (dataType == DataType.Integer)
                {
                    // Integer text is parsed with the invariant culture and throws FormatException
                    // or OverflowException on bad input.
                    return Convert.ToInt64(value, CultureInfo.InvariantCulture);
                }
                else
                {
                    // Decimal is returned as double, so "0.1" becomes the nearest double value.
                    return Convert.ToDouble(value, CultureInfo.InvariantCulture);
                }

            case DataType.Uuid:
                var stringValue = value.ToString();
                if (string.IsNullOrWhiteSpace(stringValue))
                {
                    return DBNull.Value;
                }

                // Malformed UUID text throws FormatException.
                return Guid.Parse(stringValue);

            case DataType.Unknown:
                var base64Value = value.ToString();
                if (string.IsNullOrWhiteSpace(base64Value))
                {
                    return DBNull.Value;
                }

                // Binary is passed on as the base64 text itself; no decoding happens here.
                return base64Value;
            default:
                if (value is string stringValue1)
                {
                    if (string.IsNullOrEmpty(stringValue1))
                    {
                        return DBNull.Value;
                    }
                }

                // Remaining types are bound as their invariant-culture string form.
                return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

    }

    public async Task<string> InsertRecord(DbTransaction transaction, string schema, string tableName, DatabaseField[] fields,
        object[] values, string identityColumn, bool returnRecord)
    {
        if (fields.Length == 0)
        {
            throw new ApplicationException(
                "Unable to add record. Please select at least one data field to include in your query.");
        }

        MakeConnection();
        using DbCommand command = m_connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandType = System.Data.CommandType.Text;
        // A single row gives names field0_{i}, matching the parameters added below.
        command.CommandText = ConstructInsertSql(schema, tableName, fields, identityColumn, 1);

        for (var i = 0; i < fields.Length; i++)
        {
            command.Parameters.Add(CreateTypedParameter("field0_" + i, fields[i].DataType));
        }

        for (var i = 0; i < fields.Length; i++)
        {
            var value = ConvertValue(values[i], fields[i].DataType, tableColumn: null);
            command.Parameters[GetParameterSql("field0_" + i)].Value = value;
        }

        return await CompleteInsertCommand(command, identityColumn);
    }

    // execute an INSERT command and optionally return a record representing the inserted data.
    // If identityColumn is provided, return String in the format: identityColumn=123, otherwise return null.
    protected abstract Task<string> CompleteInsertCommand(DbCommand command, string identityColumn);

    public async Task UpdateRecord(DbTransaction transaction,
        string schemaName, string tableName,
        ColumnAndValue[] primaryKeyValues,
        DatabaseField[] updateFields, Column[] tableColumns,
        object[] oldValues, object[] values,
        bool overwrite, bool returnRecord)
    {
        if (updateFields.Length == 0)
        {
            throw new ApplicationException(
                "Unable to update record. Please select at least one data field to include in your query.");
        }

        MakeConnection();
        using DbCommand command = m_connection.CreateCommand();
        command.Transaction = transaction;
        for (var i = 0; i < updateFields.Length; i++)
        {
            // Matching is by exact, case-sensitive name. When nothing matches, tableColumn is
            // null.
            var tableColumn = Array.Find(tableColumns, item => item.Name == updateFields[i].Name);

            // convert the value to the expected data type (e.g., DateTime, Boolean)
            var parameterValue = ConvertValue(values[i], updateFields[i].DataType, tableColumn);

            command.Parameters.Add(CreateTypedParameter("field" + i, updateFields[i].DataType));
            // The parameter is looked up by the SQL form of its name. CreateTypedParameter must
            // therefore name it exactly as GetParameterSql renders it, prefix included.
            command.Parameters[GetParameterSql("field" + i)].Value = parameterValue;
        }

        bool[] oldIsNull = null;
        bool[] oldIsEmptyString = null;
        HashSet<string> primaryKeyColumnSet = new HashSet<string>();

        for (var i = 0; i < primaryKeyValues.Length; i++)
        {
            // Every key column must exist in tableColumns; a missing one leaves tableColumn null
            // and the next line throws.
            var tableColumn = Array.Find(tableColumns, item => item.Name == primaryKeyValues[i].Column);

            // convert the value to the expected data type (e.g., DateTime, Boolean)
            var parameterValue = ConvertValue(primaryKeyValues[i].Value, tableColumn.DataType, tableColumn);

            // Key parameters are typed from the table column itself, not from a field description.
            command.Parameters.Add(CreateTypedParameter("pk" + i, tableColumn.DataType));
            command.Parameters[GetParameterSql("pk" + i)].Value = parameterValue;

            primaryKeyColumnSet.Add(primaryKeyValues[i].Column);
        }

        // optimistic concurrency checking; we only update records if the old values match
        // the currently stored values. This adds parameters to the query for each old value.
        if (!overwrite && SupportsOverwritePrevention)
        {
            // These flags and the "old" parameters must be produced under exactly the same
            // conditions as the old-value predicates in ConstructUpdateSql: not overwriting,
            // provider support, column not in the key, and type not Unknown. Any mismatch leaves
            // the SQL referring to a parameter that was never added. With overwrite set, both
            // arrays stay null and ConstructUpdateSql never reads them.
            oldIsNull = new bool[updateFields.Length];
            oldIsEmptyString = new bool[updateFields.Length];

            for (var i = 0; i < updateFields.Length; i++)
            {
                // n.b. user has read permission on primary key values. If a value is
                // updated it must conform to the current record's primary key.
                if (!primaryKeyColumnSet.Contains(updateFields[i].Name) &&
                    updateFields[i].DataType != DataType.Unknown)
                {
                    var tableColumn = Array.Find(tableColumns, item => item.Name == updateFields[i].Name);

                    // convert the value to the expected data type (e.g., DateTime, Boolean)
                    var parameterValue = ConvertValue(oldValues[i], updateFields[i].DataType, tableColumn);

                    // handle "is null" checking, which doesn't use parameters
                    oldIsNull[i] = (parameterValue is DBNull);
                    // Only String fields get the empty-string treatment. The predicate then
                    // accepts either null or '' as the stored value, instead of comparing through
                    // a parameter.
                    oldIsEmptyString[i] = (updateFields[i].DataType == DataType.Text
                                              && parameterValue is string parameterString
                                              && parameterString == "");

                    // A null or empty old value is checked with a literal predicate, so no "old"
                    // parameter is added for it.
                    if (!oldIsNull[i] && !oldIsEmptyString[i])
                    {
                        // Old values are bound with CreateParameter, which works from the
                        // converted value rather than from the field's DataType.
                        command.Parameters.Add(CreateParameter("old" + i, parameterValue));
                    }
                }
            }
        }

        command.CommandType = System.Data.CommandType.Text;
        command.CommandText = ConstructUpdateSql(schemaName, tableName, primaryKeyValues,
            updateFields, tableColumns, oldIsNull, oldIsEmptyString, overwrite);

        int rowCount;
        try
        {
            rowCount = await command.ExecuteNonQueryAsync();
        }
        catch (DbException e)
        {
            // probably string truncation
            e.Data["Sql"] = command.CommandText;
            // The executed SQL is attached to the exception's Data before rethrowing, so callers
            // can report the failing statement. The bare throw keeps the original stack trace.
            throw;
        }
        
        // Check updateCount and throw Update Concurrency exception if count != 1, as no data is updated.
        if (rowCount != 1)
        {
            // Zero rows means the key or one of the old values no longer matches. More than one
            // means the key columns did not pick out a single row, and in that case the statement
            // has already run, so the caller's transaction decides whether it stays.
            throw new ConflictingUpdateException("Unable to update record. Someone else may have updated the record first.",
                    schemaName, tableName, tableColumns);
        }
    }

    private string ConstructUpdateSql(string schema, string tableName, ColumnAndValue[] primaryKeyValues, DatabaseField[] updateFields,
        Column[] tableColumns, bool[] oldIsNull, bool[] oldIsEmptyString, bool overwrite)
    {
        var sql = new StringBuilder();
        sql.Append("update ");
        // An empty schema gives an unqualified table name.
        if (!string.IsNullOrEmpty(schema))
        {
            sql.Append(EscapeIdentifier(schema)).Append('.');
        }

        SqlUtils.SafeAppend(sql, tableName, this);
        sql.Append(" set ");
        for (var i = 0; i < updateFields.Length; i++)
        {
            if (i != 0)
            {
                sql.Append(", ");
            }

            sql.Append(EscapeIdentifier(updateFields[i].Name));
            sql.Append(" = ");
            if (updateFields[i].DataType == DataType.DateTime)
            {
                sql.Append(GetDateParameterSql("field" + i));
            }
            else if (updateFields[i].DataType == DataType.Bool)
            {
                sql.Append(GetBooleanParameterSql("field" + i));
            }
            else
            {
                sql.Append(GetParameterSql("field" + i));
            }
        }

        sql.Append(" where ");

        var primaryKeyColumnSet = new HashSet<string>();

        for (var i = 0; i < primaryKeyValues.Length; i++)
        {
            if (i != 0)
            {
                sql.Append(" and ");
            }

            sql.Append(EscapeIdentifier(primaryKeyValues[i].Column));
            sql.Append(" = ");
            sql.Append(GetParameterSql("pk" + i));

            primaryKeyColumnSet.Add(primaryKeyValues[i].Column);
        }

        // optimistic concurrency checking; we only update records if the old values match
        // the currently stored values.
        if (!overwrite && SupportsOverwritePrevention)
        {
            for (var i = 0; i < updateFields.Length; i++)
            {
                if (!primaryKeyColumnSet.Contains(updateFields[i].Name) &&
                    updateFields[i].DataType != DataType.Unknown)
                {
                    var tableColumn = Array.Find(tableColumns, item => item.Name == updateFields[i].Name);
                    
                    // Every compared column needs DbDataType set. After lower-casing, it decides
                    // whether the floating point tolerance applies.
                    var dbDataType = tableColumn.DbDataType.ToLower();

                    // and add old value checking to the WHERE clause; e.g and Name = @old0
                    sql.Append(" and ");
                    var escapedColumn = EscapeIdentifier(updateFields[i].Name);
                    if (oldIsNull[i])
                    {
                        // A null old value is matched with "is null" because "= null" is never
                        // true in SQL.
                        sql.Append(escapedColumn).Append(" is null ");
                    }
                    else if (oldIsEmptyString[i])
                    {
                        sql.Append('(').Append(escapedColumn).Append(" is null or ").Append(escapedColumn).Append(" = '')");
                    }
                    else if (floatingPointTypes.Contains(dbDataType))
                    {
                        // Floating point columns match when they differ by less than 0.001. A
                        // stored 2.0004 matches an old value of 2.0, while 2.002 does not.
                        sql.Append("abs(");
                        sql.Append(escapedColumn);
                        sql.Append(" - ");
                        sql.Append(GetParameterSql("old" + i));
                        sql.Append(") < 0.001");
                    }
                    else
                    {
                        sql.Append(escapedColumn).Append(" = ");
                        // Only DataType.DateTime goes through GetDateParameterSql here, the same
                        // rule the set clause uses. Other date types use the plain parameter form.
                        if (updateFields[i].DataType == DataType.DateTime)
                        {
                            sql.Append(GetDateParameterSql("old" + i));
                        }
                        else
                        {
                            sql.Append(GetParameterSql("old" + i));
                        }
                    }
                }
            }
        }

        return sql.ToString();
    }

    // Contstruct SQL command text for an INSERT command - wrapped by an ExecuteReader call 
    private string ConstructInsertSql(string schema, string tableName, DatabaseField[] fields, string identityColumn, int rowsInBatch)
    {
        // Placeholders are named field{row}_{fieldIndex}, where fieldIndex is the position in
        // fields. Unknown fields therefore leave gaps in the numbering, and InsertBatch and
        // InsertRecord bind by the same names. Take fields A (String), B (Unknown) and C (String)
        // with two rows and prefix '@'. The result is "insert into s.t(A, C) values (@field0_0,
        // @field0_2), (@field1_0, @field1_2)".
        var sql = new StringBuilder();
        sql.Append("insert into ");
        if (!string.IsNullOrEmpty(schema))
        {
            sql.Append(EscapeIdentifier(schema)).Append('.');
        }

        SqlUtils.SafeAppend(sql, tableName, this);
        sql.Append('(');
        var firstColumn = true;
        for (var columnIndex = 0; columnIndex < fields.Length; columnIndex++)
        {
            if (fields[columnIndex].DataType != DataType.Unknown)
            {
                if (!firstColumn)
                {
                    sql.Append(", ");
                }

                sql.Append(EscapeIdentifier(fields[columnIndex].Name));
                firstColumn = false;
            }
        }

        sql.Append(") values ");

        // rowsInBatch must be at least 1; with zero the statement ends in "values ".
        for (int batchIndex = 0; batchIndex < rowsInBatch; batchIndex++)
        {
            if (batchIndex > 0)
            {
                sql.Append(", ");
            }
            sql.Append('(');

            // add literal fields and field parameters (value placeholders)
            var firstField = true;
            for (var fieldIndex = 0; fieldIndex < fields.Length; fieldIndex++)
            {
                if (fields[fieldIndex].DataType != DataType.Unknown)
                {
                    if (!firstField)
                    {
                        sql.Append(", ");
                    }

                    string fieldName = "field" + batchIndex + "_" + fieldIndex;

                    // DateTime parameters may be specified as literals, which is useful when passing
                    // DateTime values to .CreateRequest call (otherwise the client would have to know the
                    // server's culture settings)
                    if (fields[fieldIndex].DataType == DataType.DateTime)
                    {
                        sql.Append(GetDateParameterSql(fieldName));
                    }
                    else if (fields[fieldIndex].DataType == DataType.Bool)
                    {
                        sql.Append(GetBooleanParameterSql(fieldName));
                    }
                    else
                    {
                        sql.Append(GetParameterSql(fieldName));
                    }

                    firstField = false;
                }
            }

            sql.Append(')');
        }

        // The provider's identity clause, if any, follows the whole values list.
        sql.Append(GetReturnIdentityClause(identityColumn));
        return sql.ToString();
    }
        
    protected virtual string GetReturnIdentityClause(string identityColumn)
    {
        return string.Empty;
    }

    public async Task DeleteRecord(DbTransaction transaction, string schemaName, string tableName, ColumnAndValue[] primaryKeyValues,
        List<DatabaseField> tableFields)
    {
        if (primaryKeyValues.Length == 0)
        {
            // An empty key list is rejected, so the statement always filters on the key.
            throw new ArgumentException(null, "primaryKeyValues");
        }

        var sql = new StringBuilder();
        sql.Append("delete from ");
        SqlUtils.SafeAppend(sql, schemaName, this).Append('.');
        SqlUtils.SafeAppend(sql, tableName, this);
        sql.Append(" where ");
        for (var pkIndex = 0; pkIndex < primaryKeyValues.Length; pkIndex++)
        {
            if (pkIndex > 0)
            {
                sql.Append(" and ");
            }

            SqlUtils.SafeAppend(sql, primaryKeyValues[pkIndex].Column, this);
            sql.Append(" = ");
            sql.Append(GetParameterSql("param" + pkIndex));
        }

        var deleteSql = sql.ToString();

        MakeConnection();
        using DbCommand command = m_connection.CreateCommand();
        command.Transaction = transaction;
        for (var i = 0; i < primaryKeyValues.Length; i++)
        {
            // Key columns are found by exact name in tableFields. A missing one yields -1, and the
            // indexer on the next line throws.
            int pkFieldIndex =
                tableFields.FindIndex(item => item.Name == primaryKeyValues[i].Column);

            var parameterValue = ConvertValue(primaryKeyValues[i].Value, tableFields[pkFieldIndex].DataType,
                tableColumn: null);

            // The names "param{i}" must match those written into the where clause above.
            command.Parameters.Add(CreateParameter("param" + i, parameterValue));
        }

        command.CommandText = deleteSql;
        await command.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    public async Task DropTable(string schemaName, string tableName)
    {
        var sql = new StringBuilder();
        sql.Append("drop table ");
        SqlUtils.SafeAppend(sql, schemaName, this).Append('.');
        SqlUtils.SafeAppend(sql, tableName, this);
        var dropTableSql = sql.ToString();

        MakeConnection();
        using DbCommand command = m_connection.CreateCommand();
        command.CommandText = dropTableSql;
        await command.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    public virtual async Task RenameColumn(string schemaName, string tableName,
        string columnName, string newColumnName)
    {
        var sql = new StringBuilder();
        sql.Append("alter table ");
        SqlUtils.SafeAppend(sql, schemaName, this).Append('.');
        SqlUtils.SafeAppend(sql, tableName, this);
        sql.Append(" rename column ");
        SqlUtils.SafeAppend(sql, columnName, this);
        sql.Append(" to ");
        SqlUtils.SafeAppend(sql, newColumnName, this);
        var renameColumnSql = sql.ToString();

        MakeConnection();
        using DbCommand command = m_connection.CreateCommand();
        command.CommandText = renameColumnSql;
        await command.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    public async Task DropColumn(string schemaName, string tableName, string columnName)
    {
        var sql = new StringBuilder();
        sql.Append("alter table ");
        SqlUtils.SafeAppend(sql, schemaName, this).Append('.');
        SqlUtils.SafeAppend(sql, tableName, this);
        sql.Append(" drop column ");
        SqlUtils.SafeAppend(sql, columnName, this);
        var dropColumnSql = sql.ToString();

        MakeConnection();
        using DbCommand command = m_connection.CreateCommand();
        command.CommandText = dropColumnSql;
        await command.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    protected virtual string GetResizeColumnSql(SchemaObject table, string columnName, int newLength)
    {
        return string.Empty;
    }

    public async Task ResizeColumn(SchemaObject table, string columnName, int newLength)
    {
        string resizeSql = GetResizeColumnSql(table, columnName, newLength);
        // With the default empty statement, nothing is executed.
        if (string.IsNullOrEmpty(resizeSql))
        {
            return;
        }

        MakeConnection();
        using DbCommand command = m_connection.CreateCommand();
        command.CommandText = resizeSql;

        await command.ExecuteNonQueryAsync();
    }

    public virtual async Task AddRelationship(string schema, string table,
        string column, string foreignSchema, string foreignTable, string foreignColumn)
    {
        var sql = new StringBuilder();

        // alter table [Person].[BusinessEntityAddress] add foreign key(AddressTypeID)
        // references Person.AddressType(AddressTypeID) on delete cascade
        sql.Append("alter table ");
        sql.Append(EscapeIdentifier(schema)).Append('.');
        sql.Append(EscapeIdentifier(table));
        sql.Append(" add foreign key(");
        SqlUtils.SafeAppend(sql, column, this);
        sql.Append(") references ");
        SqlUtils.SafeAppend(sql, foreignSchema, this).Append('.');
        SqlUtils.SafeAppend(sql, foreignTable, this);
        // "on delete cascade" makes deleting a referenced row also delete the rows that refer to
        // it.
        SqlUtils.SafeAppend(sql.Append('('), foreignColumn, this).Append(") on delete cascade");
        string sqlstr = sql.ToString();

        MakeConnection();
        using DbCommand command = m_connection.CreateCommand();
        command.CommandText = sqlstr;
        await command.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    protected virtual string GetDropForeignKeyConstraintSql(string schema, string table, string constraint)
    {
        var sql = new StringBuilder();
        sql.Append("alter table ");
        sql.Append(EscapeIdentifier(schema)).Append('.');
        sql.Append(EscapeIdentifier(table));
        sql.Append(" drop constraint ");
        SqlUtils.SafeAppend(sql, constraint, this);
        return sql.ToString();
    }

    public async Task DropForeignKeyConstraint(string schema, string table, string constraint)
    {
        MakeConnection();
        using DbCommand command = m_connection.CreateCommand();
        command.CommandText = GetDropForeignKeyConstraintSql(schema, table, constraint);
        await command.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    public IEnumerable<string> GetUniqueParameterNames(string sql)
    {
        var parameterTokens = GetParameterTokens(sql);
        var uniqueParameterNames = new Dictionary<string, int>();
        foreach (ParameterToken token in parameterTokens)
        {
            // The dictionary serves only as a set, so a parameter used several times in the text
            // is returned once.
            uniqueParameterNames[token.ParameterName] = 0;
        }

        return uniqueParameterNames.Keys;
    }
    
    // looks for multivalued parameters and generates additional query parameters
    public string InsertMultiValuedParametersIntoQuery(DbCommand command, string query, Dictionary<string, ParameterValue> parameterValues)
    {
        // Find all parameter tokens in the SQL
        var parameterTokens = GetParameterTokens(query);

        // 2. Replace parameters backwards through the string, so we don't mess up the indexes
        // Each placeholder will be of format @Prmtr1_0, a paramter name followed by an ordinal. To add
        // each item of an "in" clause list to the command, we merely utilize the placeholder name suffix, e.g., _0.
        // Iterating backwards thorugh the string replacing placeholders ensures we maintain consistency in our indexed locations.

        var sqlBuilder = new StringBuilder(query);
        // Tokens are rewritten from last to first. Replacing one placeholder with a longer list
        // then never shifts the Index of the tokens still to be processed, because those all lie
        // earlier in the text.
        for (var index = parameterTokens.Count - 1; index >= 0; index--)
        {
            string parameterName = parameterTokens[index].ParameterName;
            string parameterSql = ParameterPrefix + parameterName;
            if (parameterValues.ContainsKey(parameterName))
            {
                var parameterInfo = parameterValues[parameterName];

                // if this parameter is multivalued, create specific query parameters for query, e.g.,
                // ... tableName in(@placeholderValue_0, @placeholderValue_1)...
                // Step 1: Replace parameter placeholders in SQL query with new query parameters.
                // Step 2: Add command parameter name-values to command.
                if (parameterInfo.IsMultivalued && parameterInfo.Values.Count > 0)
                {
                    // build a temporary string, something like: @nameIn_0, @nameIn_1
                    var tempBuilder = new StringBuilder();
                    // A multivalued parameter with an empty Values list is left as a single
                    // placeholder and gets no command parameter here. Parameters that are not
                    // multivalued are also left untouched.
                    var uniqueQueryParameterNames = new string[parameterInfo.Values.Count];
                    for (var j = 0; j < parameterInfo.Values.Count; j++)
                    {
                        if (j != 0) tempBuilder.Append(", ");
                        uniqueQueryParameterNames[j] = MakeUniqueParameterName(parameterValues, parameterSql + "_" + j);
                        tempBuilder.Append(uniqueQueryParameterNames[j]);
                    }

                    // The replacement is confined to the span that starts at the token's Index and
                    // has the placeholder's length. Other occurrences of the same name, or of a
                    // longer name sharing its start, are left for their own tokens. With prefix
                    // '@' and a multivalued "ids" holding three values, "@ids" becomes "@ids_0,
                    // @ids_1, @ids_2".
                    sqlBuilder.Replace(parameterSql, tempBuilder.ToString(), parameterTokens[index].Index, parameterSql.Length);

                    // Append the parameters to the command.
                    for (int j = 0; j < parameterInfo.Values.Count; j++)
                    {
                        // Names are passed with the prefix exactly as written into the SQL, one
                        // parameter per value, in the same order as the placeholders.
                        if (!command.Parameters.Contains(uniqueQueryParameterNames[j]))
                            command.Parameters.Add(CreateParameter(uniqueQueryParameterNames[j], parameterInfo.Values[j]));
                    }
                }
            } //else if the parameter value was not specified, leave the sql unmodified and let the DBMS return an error.
        }

        return sqlBuilder.ToString();
    }

    private static string MakeUniqueParameterName(Dictionary<string, ParameterValue> existingParameters, string candidateName)
    {
        int counter = 0;
        while (true)
        {
            // Keys in parameterValues carry no prefix, so the first character of the candidate is
            // dropped before the lookup. Each suffix is appended to the previous candidate. If
            // "ids_0" is already a parameter, "@ids_0" becomes "@ids_0_0", and on a further clash
            // "@ids_0_0_1".
            if (!existingParameters.ContainsKey(candidateName.Substring(1)))
            {
                // name is not taken, so return it
                return candidateName;
            }
            else
            {
                candidateName += "_" + counter;
                counter++;
            }
        }
    }

    public async Task CreateDatabase(string databaseName)
    {
        var sql = new StringBuilder("create database ");
        SqlUtils.SafeAppend(sql, databaseName, this);

        var createSql = sql.ToString();

        MakeConnection();
        using DbCommand command = m_connection.CreateCommand();
        command.CommandText = createSql;
        await command.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    public async Task RunScript(string script, int timeoutSeconds)
    {
        MakeConnection();
        using DbCommand command = m_connection.CreateCommand();
        // Under ADO.NET, a timeout of 0 means no limit.
        command.CommandTimeout = timeoutSeconds;
        command.CommandText = script;
        await command.ExecuteNonQueryAsync().ConfigureAwait(false);
    }
    
    // returns null if RLS is not supported by this database platform
    public virtual Task<DbTransaction> CreateRlsTransaction(string userEmail, bool rlsEnabled)
    {
        // Callers must accept a null transaction from providers without RLS support.
        return Task.FromResult<DbTransaction>(null); // by default, RLS is not supported.
    }
    
    public virtual Task SetRlsUser(DbTransaction transaction, string userEmail)
    {
        // by default, do nothing
        return Task.CompletedTask;
    }

    #endregion
}
