using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;
using Zenrilin.Models;
using Zenrilin.Specification;

namespace Zenrilin.DataProviders
{
    /// <summary>
    /// The formula flavor determines whether Zenrilin uses the formula parser or raw expressions provided by the user.
    /// This is generally never needed.
    /// </summary>
    public enum FormulaFlavor
    {
        /// <summary>
        /// Raw expressions provided by the user are used.
        /// </summary>
        Raw,

        /// <summary>
        /// A limited useful subset of Excel functions is used.
        /// </summary>
        Sheet
    }

    /// <summary>
    /// An interface for managing extra identifier escaping.
    /// </summary>
    public interface IEscapeIdentifier
    {
        /// <summary>
        /// Extra escaping for identifiers, kept separate from IDataProvider.EscapeIdentifier.
        /// </summary>
        string EscapeIdentifier(string identifier);
    }

    /// <summary>
    /// An abstraction for construction of SQL data sources.
    /// </summary>
    public interface IDataProvider : IDisposable
    {
        /// <summary>
        /// Set-only, so a caller supplies the connection details but cannot read them back through
        /// this interface.
        /// </summary>
        string ConnectionString { set; }

        Credentials? Credentials { set; }

        /// <summary>
        /// Returns the RDBMS name of the data source.
        /// </summary>
        /// <returns>The name of the data source</returns>
        string GetRdbmsName();

        /// <summary>
        /// Returns the RDBMS server version of the data source.
        /// </summary>
        /// <returns>The server version</returns>
        Task<string> GetRdbmsVersion();
        
        /// <summary>
        /// Creates a DbCommand object for the data source.
        /// </summary>
        /// <returns>The new DbCommand.</returns>
        DbCommand CreateCommand();

        /// <summary>
        /// Creates a DbTransaction object for the data source.
        /// </summary>
        /// <returns>The new DbTransaction.</returns>
        DbTransaction CreateTransaction();

        /// <summary>
        /// Gets whether the underlying database supports schema-only queries (WHERE 0=1).
        /// </summary>
        bool SupportsSchemaOnly { get; }

        /// <summary>
        /// Wraps the SQL so that running it returns the columns but no rows.
        /// </summary>
        string BuildSchemaOnlyQuery(string sql);

        /// <summary>
        /// Runs a script of several statements, such as the demo database's.
        /// </summary>
        Task RunScript(string script, int timeoutSeconds);

        /// <summary>
        /// The DDL of a semantic layer's tables, with their business names and descriptions.
        /// </summary>
        string BuildSemanticLayerDDL(List<SemanticTable> tables, List<ForeignKey> foreignKeys);

        /// <summary>
        /// When false, callers should not expect UpdateRecord to find conflicting changes by
        /// comparing oldValues.
        /// </summary>
        bool SupportsOverwritePrevention { get; }

        /// <summary>
        /// Returns a list of database tables available from the data source.
        /// </summary>
        /// <returns>The list of tables.</returns>
        Task<List<SchemaObject>> GetTables();

        /// <summary>
        /// Returns a list of database tables and views available from the data source.
        /// </summary>
        /// <returns>The list of tables and views.</returns>
        Task<List<SchemaObject>> GetTablesAndViews();

        /// <summary>
        /// Returns a list of Zenrilin Column objects equivalent to the set of columns for the given table.
        /// </summary>
        Task<List<Column>> GetTableColumns(string schema, string table);

        /// <summary>
        /// Gets a list of the names of the primary key columns for the given table.
        /// </summary>
        Task<List<string>> GetTablePrimaryKeyColumns(string schema, string table);

        /// <summary>
        /// Gets a list of all defined foreign keys in the schema.
        /// </summary>
        Task<List<ForeignKey>> GetForeignKeys();

        /// <summary>
        /// Gets a date relative to the current date by a given amount according to the data source syntax.
        /// </summary>
        /// <param name="offset">The number of days offset by from the current date.</param>
        /// <returns>The date expression.</returns>
        string GetRelativeDateSql(int offset);

        /// <summary>
        /// Gets the data source-specific SQL for the named parameter.
        /// </summary>
        /// <param name="name">The name of the parameter.</param>
        /// <returns>The data source-specific SQL for the parameter.</returns>
        string GetParameterSql(string name);

        /// <summary>
        /// Gets a list of parameter tokens found in the SQL query.
        /// </summary>
        /// <param name="sql">The SQL to inspect for parameters.</param>
        /// <returns>A list of the parameter tokens.</returns>
        List<ParameterToken> GetParameterTokens(string sql);

        /// <summary>
        /// Gets the list of unique parameter names dictated by the SQL.
        /// </summary>
        /// <param name="sql">The SQL to inspect for paramters.</param>
        /// <returns>A collection of unique parameter names.</returns>
        IEnumerable<string> GetUniqueParameterNames(string sql);

        /// <summary>
        /// Creates a conneciton specific DbParameter with the provided properties.
        /// </summary>
        /// <param name="name">The name of the parameter.</param>
        /// <param name="value">Optional. The value of the parameter.</param>
        /// <returns>The new DbParameter</returns>
        DbParameter CreateParameter(string name, object value);

        /// <summary>
        /// Creates a conneciton specific DbParameter with the provided properties.
        /// </summary>
        /// <param name="name">The name of the parameter.</param>
        /// <param name="value">Optional. The value of the parameter.</param>
        /// <returns>The new DbParameter</returns>
        DbParameter CreateQueryParameter(string name, object value);

        /// <summary>
        /// Gets the function SQL for the given criterion function.
        /// </summary>
        /// <param name="function">An enumeration member corresponding to the function.</param>
        /// <param name="fieldAlias">The full field alias with which to build the function.</param>
        /// <returns>The applicable function SQL.</returns>
        string GetFunctionSql(CriterionFunction function, string fieldAlias);

        /// <summary>
        /// Returns the data source-specific identifier escape.
        /// </summary>
        /// <param name="name">The identifier name, e.g. a field name.</param>
        /// <returns>The escaped identifier.</returns>
        string EscapeIdentifier(string name);

        /// <summary>
        /// Returns a data source-specific date literal.
        /// </summary>
        /// <param name="date">The date to convert.</param>
        /// <returns>The data source-specific date literal.</returns>
        string DateLiteral(DateTime date);
        /// <summary>
        /// Literals are built as SQL text, so each provider has to apply its own quoting rules.
        /// </summary>
        string StringLiteral(string value);
        /// <summary>
        /// Returns an object rather than a bool because each database stores booleans in its own
        /// way.
        /// </summary>
        object ConvertBoolValue(bool value);
        object ConvertDateValue(object value, DataType dataType, Column? tableColumn);

        /// <summary>
        /// Each provider uses its own concatenation syntax, so callers should not build it by hand.
        /// </summary>
        string Concat(params string[] items);
        string GetBooleanClauseSql(string operand, bool flag);

        /// <summary>
        /// Passed by ref so the provider can mark the primary key as already declared by the
        /// auto-increment clause and stop it being declared twice.
        /// </summary>
        string GetAutoIncrementSpecification(ref bool primaryKeySpecified);

        /// <summary>
        /// keyColumns and parameterNames are read as parallel arrays, one parameter name for each
        /// key column.
        /// </summary>
        string BuildRecordQuery(string schema, string table, List<string> columns, string[] keyColumns, string[] parameterNames);

        /// <summary>
        /// maxRows limits the rows returned, using the row-limit syntax of the provider.
        /// </summary>
        string BuildTableQuery(string schema, string table, List<string> columns, bool distinct, int maxRows);

        /// <summary>
        /// The character that starts a parameter name in this provider's SQL; GetParameterSql and
        /// GetParameterTokens use it.
        /// </summary>
        char ParameterPrefix { get; }

        /// <summary>
        /// Replaces any multi-valued parameters in the command with unique parameters.
        /// </summary>
        /// <param name="command">The database command.</param>
        /// <param name="query">The query with multi-valued parameters.</param>
        /// <param name="parameterValues">The parameter values.</param>
        /// <returns>The new query.</returns>
        string InsertMultiValuedParametersIntoQuery(DbCommand command, string query, Dictionary<string, ParameterValue> parameterValues);

        /// <summary>
        /// Schema changes take no transaction, unlike the single-record methods below.
        /// </summary>
        Task CreateTable(string tableName, Column[] columns, string primaryKeyColumnName);
        Task<int> CopyTable(TableCopyMapping mapping);
        Task<string> GetAllTablesDDL();
        Task AddColumn(string schemaName, string tableName, Column column);
        Task DropColumn(string schemaName, string tableName, string columnName);
        Task ResizeColumn(SchemaObject table, string columnName, int newLength);
        /// <summary>
        /// progressCallback is given a count as rows are inserted; when firstRowIsHeader is set,
        /// the first record is not inserted as data.
        /// </summary>
        Task InsertRecords(string schemaName, string tableName, DatabaseField[] fields, List<string[]> records, bool firstRowIsHeader, string culture, Func<int, Task> progressCallback);
        // The return value of InsertRecord is the newly assigned primary key for the given table.
        Task<string> InsertRecord(DbTransaction transaction, string schemaName, string tableName, DatabaseField[] fields, object[] values, string? identityColumn, bool returnRecord);
        /// <summary>
        /// oldValues line up with updateFields; when overwrite is false, the provider can compare
        /// them to find concurrent edits.
        /// </summary>
        Task UpdateRecord(DbTransaction transaction, string schemaName, string tableName, ColumnAndValue[] primaryKeyValues, DatabaseField[] updateFields, Column[] tableColumns, object[] oldValues, object[] values, bool overwrite, bool returnRecord);
        /// <summary>
        /// tableFields is a List here, while the other record methods take arrays.
        /// </summary>
        Task DeleteRecord(DbTransaction transaction, string schemaName, string tableName, ColumnAndValue[] primaryKeyValues, List<DatabaseField> tableFields);
        Task DropTable(string schemaName, string tableName);
        Task AddRelationship(string schema, string table, string column, string foreignSchema, string foreignTable, string foreignColumn);
        Task DropForeignKeyConstraint(string schema, string table, string constraint);

        /// <summary>
        /// When rlsEnabled is set, the transaction is tied to the given user, so later queries see
        /// only that user's rows.
        /// </summary>
        Task<DbTransaction> CreateRlsTransaction(string userEmail, bool rlsEnabled);

        /// <summary>
        /// Must be called inside the transaction whose queries should be filtered for that user.
        /// </summary>
        Task SetRlsUser(DbTransaction transaction, string userEmail);
    }

}
