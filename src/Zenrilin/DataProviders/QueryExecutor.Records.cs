/*
 * Runs an app's queries and turns their rows into field values. ReadAllValues, ReadSingleRecord
 * and GetQueryResultAsCsv all go through ReadFields, which opens the row-level-security
 * transaction and reads the raw rows. It then rearranges each row into the query's field order and
 * computes calculated fields with the formula parser, while GetFormulaScript emits the same
 * formulas as JavaScript for the client. SqlExecutor runs free-form SQL, and RewriteWhereClause
 * refits a builder query's prompted criteria to the parameter values supplied. Methods that reach
 * the database create a provider from the connection for that call and dispose it when the method
 * ends.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using FormulaParser;
using Zenrilin.Models;
using Zenrilin.Specification;

namespace Zenrilin.DataProviders
{
    public static partial class QueryExecutor
    {
        /// <summary>
        /// A query's rows with one value for each of its fields, in their order: columns by name,
        /// and calculated fields computed on the server when execFormulas is set (else null).
        /// With row-level security on, the query runs as the user.
        /// </summary>
        public static async Task<QueryResult> ReadAllValues(string userEmail, bool rowLevelSecurityEnabled, Connection connection, Query query,
            List<ParameterValue> parameters, bool execFormulas = false, int maxRows = -1)
        {
            using var dataProvider = ProviderConfig.CreateDataProvider(connection);
            return await ReadFields(dataProvider, userEmail, rowLevelSecurityEnabled, query, query.Statement, parameters, execFormulas, maxRows);
        }

        /// <summary>
        /// The one row of the query whose primary key has the given values.
        /// </summary>
        public static async Task<object[]> ReadSingleRecord(string userEmail, bool rowLevelSecurityEnabled, Connection connection, Query query, ColumnAndValue[] primaryKeyValues)
        {
            using var dataProvider = ProviderConfig.CreateDataProvider(connection);
            var tableFields = query.QueryBuilderData?.Tables?.FirstOrDefault()?.Fields ?? new List<DatabaseField>();
            // The statement is wrapped as a subquery aliased q. Surrounding whitespace and
            // trailing semicolons are trimmed so the statement can nest, for example "select *
            // from t;" becomes select * from (select * from t) q where ...
            var sql = new StringBuilder("select * from (").Append(query.Statement.Trim().TrimEnd(';')).Append(") ").Append(dataProvider.EscapeIdentifier("q")).Append(" where ");
            var parameters = new List<ParameterValue>();
            for (int i = 0; i < primaryKeyValues.Length; i++)
            {
                string column = primaryKeyValues[i].Column;
                // The outer where sees the subquery's output names, so each key column is mapped
                // to its alias in the first builder table. Queries without builder data fall back
                // to the column name.
                string alias = tableFields.FirstOrDefault(f => f.Name == column)?.Alias ?? column;
                // With two keys, this gives q.id = key0 and q.line = key1, each name quoted and
                // written in the provider's own identifier and parameter syntax.
                sql.Append(i == 0 ? "" : " and ").Append(dataProvider.EscapeIdentifier("q")).Append('.').Append(dataProvider.EscapeIdentifier(alias))
                    .Append(" = ").Append(dataProvider.GetParameterSql("key" + i));
                parameters.Add(new ParameterValue("key" + i, primaryKeyValues[i].Value));
            }
            // Formulas are executed so that calculated fields are filled, and at most one row is
            // read.
            var result = await ReadFields(dataProvider, userEmail, rowLevelSecurityEnabled, query, sql.ToString(), parameters, true, 1);
            // When no row matches, RecordNotFoundException is thrown instead of returning null.
            return result.Data.FirstOrDefault() ?? throw new RecordNotFoundException();
        }

        /// <summary>
        /// The distinct values of a table's value field (and its label field) for a picker.
        /// </summary>
        public static async Task<QueryResult> GetAvailableValues(Connection connection, AvailableValuesTable table, int maxRows)
        {
            using var dataProvider = ProviderConfig.CreateDataProvider(connection);
            var columns = new List<string> { table.ValueField };
            // The label column is added only when it is set and differs from the value field, so
            // the result has one column or two.
            if (!string.IsNullOrEmpty(table.LabelField) && table.LabelField != table.ValueField)
                columns.Add(table.LabelField);
            // One row more than maxRows is requested, as in ReadTable, so that ExecuteQuery can
            // report whether more rows exist.
            string sql = dataProvider.BuildTableQuery(table.Schema, table.Table, columns, true, maxRows + 1);
            return await DataProviderUtil.ExecuteQuery(dataProvider, sql, null, false, maxRows);
        }

        public static async Task<string> GetQueryResultAsCsv(Connection connection, Query query, List<ParameterValue> parameters, bool execFormulas, int maxRows)
        {
            // Passes no user and row-level security off.
            var result = await ReadAllValues(null, false, connection, query, parameters, execFormulas, maxRows);
            return ToCsv(result);
        }

        /// <summary>
        /// JavaScript for the client to compute the calculated fields: an object with a function
        /// of the record for each, e.g. { "total": function (record) { return (record[1]) * (2); } }.
        /// </summary>
        public static string GetFormulaScript(Query query, FormulaFlavor flavor)
        {
            var fields = query.Fields ?? new List<Field>();
            // The resolver maps lower-cased field names to their first index, so formulas can
            // refer to fields by name.
            var resolver = new JSFieldResolver(fields, Ordinals(fields), flavor);
            var script = new StringBuilder("({\n");
            foreach (var field in fields.Where(f => f.IsCalculatedField))
            {
                Node node = Parser.Parse(field.Formula);
                // Every formula is validated before any script is returned, so a bad formula
                // throws instead of producing broken JavaScript.
                node.Validate(resolver);
                // JSON-encoding the field name keeps quotes or backslashes in the name from
                // breaking the object key.
                script.Append("  ").Append(Newtonsoft.Json.JsonConvert.ToString(field.FieldName)).Append(": function (record) { return ").Append(node.ToJavaScript(resolver)).Append("; },\n");
            }
            // The parentheses make the text evaluate as an object expression rather than a block.
            // A trailing comma after the last entry is valid in JavaScript object literals.
            return script.Append("})").ToString();
        }

        private static async Task<QueryResult> ReadFields(IDataProvider dataProvider, string userEmail, bool rowLevelSecurityEnabled, Query query,
            string statement, List<ParameterValue> parameters, bool execFormulas, int maxRows)
        {
            // The transaction is disposed when the method ends, after the command and reader below
            // have been disposed.
            await using DbTransaction transaction = await dataProvider.CreateRlsTransaction(userEmail, rowLevelSecurityEnabled);
            QueryResult result;
            using (DbCommand command = dataProvider.CreateCommand())
            {
                command.Transaction = transaction;
                using var reader = await DataProviderUtil.BuildDataReader(command, dataProvider, statement, parameters, query.IsStoredProcedure);
                result = await DataProviderUtil.ReadRows(maxRows, reader);
            }
            // Without a field list, the raw rows and the result's own fields are returned
            // unchanged.
            if (query.Fields is not { Count: > 0 })
                return result;

            // This maps each result column name to its index, ignoring case. When two columns
            // share a name, the first one wins.
            var columns = result.Fields.Select((f, i) => (f.FieldName, i)).GroupBy(c => c.FieldName, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First().i, StringComparer.OrdinalIgnoreCase);
            var ordinals = Ordinals(query.Fields);
            var rows = new List<object[]>();
            foreach (object[] raw in result.Data)
            {
                // Each row has one slot per query field. A field missing from the result, or a
                // calculated field when execFormulas is false, stays null.
                var row = new object[query.Fields.Count];
                for (int i = 0; i < row.Length; i++)
                {
                    var field = query.Fields[i];
                    if (field.IsCalculatedField)
                    {
                        if (execFormulas)
                        {
                            // The formula is parsed again for every row. It reads the row being
                            // built, so only the fields before it are filled in by then, and any
                            // later field, even a plain column, is still null.
                            var node = Parser.Parse(field.Formula);
                            row[i] = node.Execute(new FieldResolver(new RowSource(query.Fields, row), ordinals, false));
                        }
                    }
                    else if (columns.TryGetValue(field.FieldName, out int column))
                        row[i] = raw[column];
                }
                rows.Add(row);
            }
            // The query's own fields replace the result's fields, so Fields lines up with the
            // rebuilt rows, while HasMoreRows comes from the raw read.
            return new QueryResult { Data = rows, Fields = query.Fields.ToArray(), HasMoreRows = result.HasMoreRows };
        }

        /// <summary>
        /// Maps each lower-cased name to its first index, so fields named Total and total both
        /// resolve to 0.
        /// </summary>
        private static Dictionary<string, int> Ordinals(List<Field> fields) =>
            fields.Select((f, i) => (Name: f.FieldName.ToLowerInvariant(), i)).GroupBy(f => f.Name).ToDictionary(g => g.Key, g => g.First().i);

        /// <summary>
        /// A row being built, as the formulas of its calculated fields read it.
        /// </summary>
        private class RowSource(List<Field> fields, object[] row) : IRowSource
        {
            public void Init() { }
            /// <summary>
            /// The lookup ignores case, and an unknown name throws IndexOutOfRangeException.
            /// </summary>
            public int GetOrdinal(string fieldName) => fields.FindIndex(f => string.Equals(f.FieldName, fieldName, StringComparison.OrdinalIgnoreCase)) is int i and >= 0 ? i : throw new IndexOutOfRangeException(fieldName);
            public bool IsDBNull(int fieldIndex) => row[fieldIndex] == null;
            public object GetValue(int fieldIndex) => row[fieldIndex];
            /// <summary>
            /// The declared data type decides the type. For other types, the runtime type of the
            /// current value is used, or object when the value is null.
            /// </summary>
            public Type GetFieldType(int fieldIndex) => fields[fieldIndex].DataType switch
            {
                DataType.Integer => typeof(int),
                DataType.Real => typeof(double),
                DataType.Bool => typeof(bool),
                DataType.Date or DataType.DateTime or DataType.DateTimeTZ => typeof(DateTime),
                DataType.Text => typeof(string),
                _ => row[fieldIndex]?.GetType() ?? typeof(object)
            };
            public string GetCaseSensitiveName(string fieldName) => fields[GetOrdinal(fieldName)].FieldName;
            /// <summary>
            /// The source holds exactly one in-memory row, so there is never a next row to advance
            /// to.
            /// </summary>
            public Task<bool> ReadAsync() => Task.FromResult(false);
            public void Dispose() { }
        }
    }

    /// <summary>
    /// Runs SQL a database administrator types: a single read-only SELECT answers its rows, any
    /// other statement the number of rows it changed.
    /// </summary>
    public static class SqlExecutor
    {
        public static async Task<SqlResult> ExecuteSQL(Connection connection, string sql, List<ParameterValue> parameters, int maxRows)
        {
            using var dataProvider = ProviderConfig.CreateDataProvider(connection);
            // Only a statement the tokenizer judges to be a single read-only SELECT goes through
            // ExecuteQuery with the row limit; the reason for any rejection is discarded.
            if (((DataProvider)dataProvider).IsReadOnlySelect(sql, out _))
                return new SqlResult { StatementType = "SELECT", QueryResult = await DataProviderUtil.ExecuteQuery(dataProvider, sql, parameters, false, maxRows) };

            using var command = dataProvider.CreateCommand();
            command.CommandText = sql;
            // Unlike the SELECT path, a null parameter list is allowed here and treated as empty.
            foreach (var parameter in parameters ?? new List<ParameterValue>())
                command.Parameters.Add(dataProvider.CreateQueryParameter(parameter.Name, parameter.Value));
            // The statement type is the first whitespace-separated word, upper-cased, so " update
            // t set x = 1" reports UPDATE.
            return new SqlResult { StatementType = sql.TrimStart().Split((char[])null, 2)[0].ToUpperInvariant(), RowsAffected = await command.ExecuteNonQueryAsync() };
        }
    }

    public static partial class QueryUtils
    {
        /// <summary>
        /// A builder query with its prompted criteria fitted to the values given: a criterion
        /// whose parameter has no value is left out, and one given several values matches any of
        /// them. Other queries come back as they are.
        /// </summary>
        public static Query RewriteWhereClause(Connection connection, Query query, List<ParameterValue> parameters)
        {
            // Only builder queries that have tables and a criterion tree can be refitted; any
            // other query is returned untouched.
            if (query.QueryBuilderData?.Tables is not { Count: > 0 } || query.QueryBuilderData.CompoundCriterion == null)
                return query;
            // The clone is edited, so the caller's query is never changed.
            var clone = Utils.DeepClone(query);
            clone.QueryBuilderData.SetupBackPointers();
            // When no criterion changed, the original query is returned and no provider is
            // created, so the SQL is not rebuilt.
            if (!FitPrompts(clone.QueryBuilderData.CompoundCriterion, parameters ?? new List<ParameterValue>()))
                return query;
            using var dataProvider = ProviderConfig.CreateDataProvider(connection);
            clone.Statement = new SqlBuilder(dataProvider, clone.QueryBuilderData).BuildSql();
            return clone;
        }

        private static bool FitPrompts(CompoundCriterion compound, List<ParameterValue> parameters)
        {
            bool changed = false;
            // The loop walks a copy of the list, so removing a criterion from ChildCriteria during
            // the loop is allowed. Nested compounds are handled recursively, and their changes are
            // OR-ed in.
            foreach (var criterion in (compound.ChildCriteria ?? new List<Criterion>()).ToList())
            {
                if (criterion is CompoundCriterion child)
                {
                    changed |= FitPrompts(child, parameters);
                    continue;
                }
                if (!criterion.Prompt)
                    continue;
                // The parameter is matched by exact, case-sensitive name, and the first match is
                // used.
                var value = parameters.Find(p => p.Name == criterion.ParameterName);
                // A value counts as missing when there is no such parameter, an empty list, null,
                // or an empty string. A string of spaces counts as present.
                bool missing = value == null || (value.IsMultivalued ? value.Values.Count == 0 : value.Value == null || value.Value as string == "");
                if (missing)
                {
                    // The criterion is dropped entirely. A nested compound left empty by this
                    // stays in place.
                    compound.ChildCriteria.Remove(criterion);
                    changed = true;
                }
                else if (value.IsMultivalued && criterion.Operator is CriterionOperator.Equals or CriterionOperator.NotEquals)
                {
                    // For example, a prompt region with Equals and the values north and south
                    // becomes InList. Other operators given a list are left unchanged.
                    criterion.Operator = criterion.Operator == CriterionOperator.Equals ? CriterionOperator.InList : CriterionOperator.NotInList;
                    changed = true;
                }
            }
            return changed;
        }
    }
}
