using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Zenrilin.Specification;

namespace Zenrilin.DataProviders
{
    /// <summary>
    /// Runs a connection's tables and an app's queries through the connection's provider and
    /// answers their rows.
    /// </summary>
    public static partial class QueryExecutor
    {
        /// <summary>
        /// The first rows of a table, all of its columns.
        /// </summary>
        public static async Task<QueryResult> ReadTable(Connection connection, string schema, string table, int maxRows)
        {
            using var dataProvider = ProviderConfig.CreateDataProvider(connection);
            // One row more than is read, so ReadRows can tell there are more (-1, no limit, gives 0, no limit).
            string sql = dataProvider.BuildTableQuery(schema, table, null, false, maxRows + 1);
            return await DataProviderUtil.ExecuteQuery(dataProvider, sql, null, false, maxRows).ConfigureAwait(false);
        }

        public static async Task<string> GetTableAsCsv(Connection connection, string schema, string table, int maxRows)
        {
            return ToCsv(await ReadTable(connection, schema, table, maxRows).ConfigureAwait(false));
        }

        /// <summary>
        /// A query's statement run as written, with its parameter values.
        /// </summary>
        public static async Task<QueryResult> ReadValues(Connection connection, Query query, List<ParameterValue> parameters, int maxRows)
        {
            using var dataProvider = ProviderConfig.CreateDataProvider(connection);
            return await DataProviderUtil.ExecuteQuery(dataProvider, query.Statement, parameters, query.IsStoredProcedure, maxRows).ConfigureAwait(false);
        }

        /// <summary>
        /// RFC 4180 text: a header line of the field names, then one line a row. Dates are written
        /// in ISO 8601 and numbers with the invariant culture.
        /// </summary>
        public static string ToCsv(QueryResult result)
        {
            var csv = new StringBuilder();
            csv.AppendJoin(',', result.Fields.Select(f => CsvField(f.FieldName))).Append("\r\n");
            foreach (object[] row in result.Data)
                csv.AppendJoin(',', row.Select(value => CsvField(value switch
                {
                    null or DBNull => "",
                    DateTime date => date.ToString(date.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
                    DateTimeOffset date => date.ToString("o", CultureInfo.InvariantCulture),
                    IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
                    _ => value.ToString()
                }))).Append("\r\n");
            return csv.ToString();
        }

        private static string CsvField(string value) =>
            value.IndexOfAny([',', '"', '\r', '\n']) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
    }
}
