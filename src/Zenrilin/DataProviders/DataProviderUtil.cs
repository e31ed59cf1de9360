/*
 * Runs queries through a data provider created for a connection and turns their results into Field
 * arrays and row lists with database-independent types. GetQuerySchema executes a statement with
 * every parameter bound to DBNull, schema-only where the provider allows it, to learn its columns
 * and parameter names. ExecuteQuery binds parameters through BuildDataReader and reads rows
 * through ReadRows, and GetFields maps each column's CLR type with GetFieldType.
 * FillInValuesFromForeignTables works on a query-builder query: for each joined table after the
 * first, it takes key values from one row, fetches the matching record with FetchRecord, and
 * writes the selected columns back into that same row array.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading.Tasks;
using Zenrilin.Models;
using Zenrilin.Specification;

namespace Zenrilin.DataProviders
{
    internal class DataProviderUtil
    {
        // converts the type of data that was fetched from the data provider to database independent type
        // that can be sent to the web browser client (boolean, int, string, datetime, etc.)
        private static DataType GetFieldType(Type type)
        {
            // TimeSpan is grouped with DateTime, so time-of-day columns are reported as date-time
            // values.
            if (type == typeof(DateTime) || type == typeof(TimeSpan))
                return DataType.DateTime;
            if (type == typeof(DateTimeOffset))
                return DataType.DateTimeTZ;
            // Only types whose whole range fits in an int map to Integer; uint, long and ulong
            // fall through to Real below.
            if (type == typeof(byte) || type == typeof(sbyte) || type == typeof(short) || type == typeof(ushort) || type == typeof(int))
                return DataType.Integer;
            if (type == typeof(uint) || type == typeof(long) || type == typeof(ulong) || type == typeof(float) ||
                type == typeof(double) || type == typeof(decimal))
                return DataType.Real;
            if (type == typeof(bool))
                return DataType.Bool;
            if (type == typeof(string))
                return DataType.Text;
            // Guid values are reported as Text, like strings.
            if (type == typeof(Guid))
                return DataType.Text;
            // Any other column type gives Unknown, and ReadRows then stores null for every value
            // of such a column.
            return DataType.Unknown;
        }

        internal static async Task<QuerySchema> GetQuerySchema(Connection connection, Query query)
        {
            using (IDataProvider dataProvider = ProviderConfig.CreateDataProvider(connection))
            {
                using (DbCommand command = dataProvider.CreateCommand())
                {
                    // The statement goes through the provider's BuildSchemaOnlyQuery first; when
                    // the provider lacks SchemaOnly support the reader opens with Default
                    // behavior, so the statement actually runs.
                    command.CommandText = dataProvider.BuildSchemaOnlyQuery(query.Statement);
                    command.CommandType = query.IsStoredProcedure ? CommandType.StoredProcedure : CommandType.Text;
                    CommandBehavior behavior = dataProvider.SupportsSchemaOnly ? CommandBehavior.SchemaOnly : CommandBehavior.Default;

                    // verify there are no two parameters with the same name
                    List<string> parameterNames = new List<string>(dataProvider.GetUniqueParameterNames(query.Statement));
                    // Each parameter is bound to DBNull so the statement can execute without real
                    // values; the same name list is returned as the schema's Parameters.
                    foreach (string name in parameterNames)
                        command.Parameters.Add(dataProvider.CreateParameter(name, DBNull.Value));

                    using (DbDataReader reader = await command.ExecuteReaderAsync(behavior))
                    {
                        var fields = GetFields(reader);
                        return new QuerySchema { Fields = fields, Parameters = parameterNames };
                    }
                }
            }
        }

        /// <summary>
        /// returns a list of column and foreign key columns for the record.
        /// If a foreign table record contains null value, we return null
        /// </summary>
        private static ColumnAndValue[] GetForeignKeyValues(Query query, string foreignTableName, Object[] record)
        {
            // Table 0 is treated as the main table whose foreign keys point at the other tables.
            DatabaseTable table = query.QueryBuilderData.Tables[0];

            List<string> tableColumns = new List<string>();
            List<string> foreignTableColumns = new List<string>();

            // Builds two index-aligned lists: tableColumns[k] in the main table pairs with
            // foreignTableColumns[k] in the foreign table.
            foreach (ForeignKey foreignKey in table.ForeignKeys)
            {
                if (foreignKey.ForeignTable == foreignTableName)
                {
                    tableColumns.Add(foreignKey.Column);
                    foreignTableColumns.Add(foreignKey.ForeignColumn);
                }
            }

            List<string> foreignColumnAliases = new List<string>();
            // Each key column is turned into the name it has in the query's field list: its alias
            // if set, otherwise its column name.
            foreach (string tableColumn in tableColumns)
            {
                foreach (DatabaseField field in table.Fields)
                {
                    if (field.Name == tableColumn)
                    {
                        string alias = !string.IsNullOrEmpty(field.Alias) ? field.Alias : field.Name;
                        foreignColumnAliases.Add(alias);
                        break;
                    }
                }
            }


            var ret = new ColumnAndValue [foreignColumnAliases.Count];
            for(int i =0; i < foreignColumnAliases.Count; i ++)
            {
                // Finds the key's value in the row by field name. Example: key CategoryID aliased
                // CatId, referring to Categories.CategoryID, gives Column "CategoryID" with the
                // value from the CatId position. If no query field has that name, FindIndex
                // returns -1 and indexing the record throws.
                int pos = query.Fields.FindIndex(f => f.FieldName == foreignColumnAliases[i] );
                var val = record[pos];
                if ( val == null)
                {
                    // With no matching foreign keys the loop does not run and an empty array is
                    // returned instead of null.
                    return null ; // one of the keys is null, so we can't find the record
                }
                ret[i] = new ColumnAndValue {
                    Column = foreignTableColumns[i],
                    Value = val
                    };
            }
            return ret;
        }


        /// <summary>
        /// Requires a query-builder query; it fills the joined-table columns of
        /// foreignTableValues.Data in place and returns nothing.
        /// </summary>
        internal static async Task FillInValuesFromForeignTables(Connection connection, Query query, ForeignTableValues foreignTableValues)
        {
            if (query.QueryBuilderData == null)
            {
                throw new ArgumentException("Query was not built using query builder.");
            }
            using (IDataProvider dataProvider = ProviderConfig.CreateDataProvider(connection))
            {
                object[] record = foreignTableValues.Data;

                // loop over foreign tables
                for (int i = 1; i < query.QueryBuilderData.Tables.Count; i++)
                {
                    DatabaseTable foreignTable = query.QueryBuilderData.Tables[i];

                    // look for foreign keys refering to this table
                    ColumnAndValue[] foreignKeys = GetForeignKeyValues(query, foreignTable.Name, record);

                    // A null result (some key value is null) or an empty one (no foreign key to
                    // this table) skips the table and leaves its columns in the record unchanged.
                    if (foreignKeys != null && foreignKeys.Length > 0 )
                    {
                        // build a list of cols to fetch from table and their aliases (eg for Category.Name as CategoryName)
                        List<string> foreignCols = new List<string>();
                        List<string> queryFieldAliases = new List<string>();
                        // Only fields marked Select are fetched; foreignCols and queryFieldAliases
                        // stay index-aligned, so the j-th fetched column goes to the j-th alias.
                        foreach (DatabaseField field in foreignTable.Fields)
                        {
                            if (field.Select)
                            {
                                foreignCols.Add(field.Name);
                                queryFieldAliases.Add(!string.IsNullOrEmpty(field.Alias) ? field.Alias : field.Name);
                            }
                        }

                        if ( foreignCols.Count > 0 ){
                            // fetch record from foreign table using foreign keys
                            QueryResult rows = await FetchRecord(dataProvider, foreignTable, foreignCols, foreignKeys);

                            // Only the first returned row is used; if none matches, the record is
                            // left as it was.
                            if (rows.Data.Count > 0)
                            {
                                // copy the fetched values into original row
                                object[] row = rows.Data[0];
                                for (int j = 0; j < queryFieldAliases.Count; j++)
                                {
                                    // The alias locates the target slot, for example Category.Name
                                    // selected as CategoryName lands at the query field named
                                    // CategoryName.
                                    int pos = query.Fields.FindIndex(f => f.FieldName == queryFieldAliases[j] );
                                    record[pos] = row[j];
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Performs a fetch operation on foreign tables using multiple conditions (key values)
        /// </summary>
        private static async Task<QueryResult> FetchRecord(IDataProvider dataProvider, DatabaseTable table, List<string> columns, ColumnAndValue[] recordKeys)
        {
            // Parameter names are numbered by key position: two keys OrderID and ProductID give
            // conditions on those columns with parameters param0 and param1.
            string[] conditionColumns = new string[recordKeys.Length];
            string[] conditionParams = new string[recordKeys.Length];
            List<ParameterValue> parameters = new List<ParameterValue>();

            for (int i = 0; i < recordKeys.Length; i++)
            {
                conditionColumns[i] = recordKeys[i].Column;
                conditionParams[i] = "param" + i;
                parameters.Add(new ParameterValue(conditionParams[i], recordKeys[i].Value));
            }

            // build a row query on foreign table: SELECT columns FROM table WHERE condition
            string sqlQuery = dataProvider.BuildRecordQuery(table.Schema, table.Name, columns, conditionColumns, conditionParams);

            // Run as plain text with the default maxRows of -1, so all matching rows are read.
            return await ExecuteQuery(dataProvider, sqlQuery, parameters, false);
        }

        /// <summary>
        /// Runs SQL text with no parameters and returns the count reported by the command.
        /// </summary>
        internal static async Task<int> ExecuteNonQuery(IDataProvider dataProvider, string sql)
        {
            using (DbCommand command = dataProvider.CreateCommand())
            {
                command.CommandText = sql;
                command.CommandType = CommandType.Text;
                return await command.ExecuteNonQueryAsync();
            }
        }


        /// <summary>
        /// The command and reader are both disposed once the rows are read; maxRows of -1 means no
        /// limit.
        /// </summary>
        internal static async Task<QueryResult> ExecuteQuery(IDataProvider dataProvider, string query, List<ParameterValue> parameters, bool isStoredProcedure, int maxRows = -1)
        {
            using (DbCommand command = dataProvider.CreateCommand())
            {
                using (DbDataReader reader = await BuildDataReader(command, dataProvider, query, parameters, isStoredProcedure))
                {
                    return await ReadRows(maxRows, reader);
                }
            }
        }

        /// <summary>
        /// Parameters are keyed by name, so two parameters with the same name make Dictionary.Add
        /// throw ArgumentException.
        /// </summary>
        internal static async Task<DbDataReader> BuildDataReader(DbCommand command, IDataProvider dataProvider, string query, List<ParameterValue> parameters, bool isStoredProcedure)
        {
            var parameterValues = new Dictionary<string, ParameterValue>();

            if (parameters != null)
            {
                foreach (ParameterValue parameter in parameters)
                    parameterValues.Add(parameter.Name, parameter);
            }

            // The provider receives the command and all parameters and returns the final text, so
            // multi-valued parameters are handled there rather than bound below.
            command.CommandText = dataProvider.InsertMultiValuedParametersIntoQuery(command, query, parameterValues);
            command.CommandType = isStoredProcedure ? CommandType.StoredProcedure : CommandType.Text;
            CommandBehavior behavior = CommandBehavior.Default;

            if (parameters != null && parameters.Count > 0)
            {
                for (int i = 0; i < parameters.Count; i++)
                    if (!parameters[i].IsMultivalued || parameters[i].Values.Count == 0)
                        command.Parameters.Add(dataProvider.CreateQueryParameter(parameters[i].Name, parameters[i].Value));
            }

            // The caller owns the returned reader and must dispose it before disposing the
            // command.
            return await command.ExecuteReaderAsync(behavior);
        }

        /// <summary>
        /// Reads up to maxRows rows, or all rows when maxRows is -1, and reports whether more
        /// remain.
        /// </summary>
        internal static async Task<QueryResult> ReadRows(int maxRows, DbDataReader reader)
        {
            Field[] fields = GetFields(reader);

            List<object[]> rows = new List<object[]>();
            while (maxRows == -1 || rows.Count < maxRows)
            {
                if (await reader.ReadAsync())
                {
                    object[] row = new object[reader.FieldCount];
                    for (int i = 0; i < fields.Length; i++)
                    {
                        // Values of database NULL and of Unknown-typed columns both become null,
                        // so only mapped types reach the row.
                        if (reader.IsDBNull(i) || fields[i].DataType == DataType.Unknown)
                        {
                            row[i] = null;
                        }
                        else
                        {
                            row[i] = reader.GetValue(i);
                        }
                    }
                    rows.Add(row);
                }
                else break;
            }

            // One extra Read probes for further rows without storing them: with maxRows 100 and
            // 100 rows read, a successful 101st read sets HasMoreRows. With maxRows 0 the loop
            // never runs and the probe alone decides; when fewer rows were read, the short-circuit
            // skips the probe.
            bool hasMoreRows = maxRows != -1 && rows.Count == maxRows && await reader.ReadAsync();

            return new QueryResult
            {
                Data = rows,
                Fields = fields,
                HasMoreRows = hasMoreRows
            };
        }

        /// <summary>
        /// Retreives all fields definitions from the record set.
        /// </summary>
        public static Field[] GetFields(DbDataReader reader)
        {
            // One Field per column in reader order, so field i describes value i of every row
            // ReadRows builds.
            Field[] fields = new Field[reader.FieldCount];
            for (int i = 0; i < fields.Length; i++)
            {
                fields[i] = new Field();
                fields[i].FieldName = reader.GetName(i);
                fields[i].DataType = GetFieldType(reader.GetFieldType(i));
            }
            return fields;
        }

    }
}
