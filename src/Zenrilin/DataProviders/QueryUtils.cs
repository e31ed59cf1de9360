/*
 * Builds a ready-made query over one table from the live schema. It reads the columns and primary
 * key through the provider, sets each column's key flag, and fills in both the builder data and a
 * generated statement, so the query can be run directly or edited in the builder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zenrilin.Specification;

namespace Zenrilin.DataProviders
{
    public static partial class QueryUtils
    {
        /// <summary>
        /// A builder query over one table: every column selected, no criteria, with the table's
        /// columns and primary key as the builder keeps them.
        /// </summary>
        public static async Task<Query> BuildSimpleQuery(Connection connection, string queryName, string schema, string table)
        {
            using var dataProvider = ProviderConfig.CreateDataProvider(connection);
            var columns = await dataProvider.GetTableColumns(schema, table);
            // An empty column list is taken to mean the table does not exist.
            if (columns.Count == 0)
                throw new ApplicationException($"The table {schema}.{table} was not found.");

            var primaryKey = await dataProvider.GetTablePrimaryKeyColumns(schema, table);
            // Every column's flag is set, true or false, so the columns match the key list.
            foreach (var column in columns)
                column.IsPrimaryKey = primaryKey.Contains(column.Name);

            var databaseTable = new DatabaseTable
            {
                Alias = table,
                Schema = schema,
                Name = table,
                Columns = columns.ToArray(),
                PrimaryKeyColumns = new PrimaryKeyColumns { Items = primaryKey },
                Fields = columns.Select(c => new DatabaseField { Name = c.Name, Alias = c.Name, DataType = c.DataType, Select = true }).ToList(),
            };

            return new Query
            {
                Id = Guid.NewGuid().ToString(),
                QueryName = queryName,
                ConnectionName = connection.ConnectionName,
                QueryBuilderData = new QueryBuilderData { Tables = [databaseTable], CompoundCriterion = new CompoundCriterion() },
                Statement = dataProvider.BuildTableQuery(schema, table, columns.Select(c => c.Name!).ToList(), false, 0),
                Parameters = [],
                Fields = columns.Select(c => new Field(c.Name, null, c.DataType)).ToList(),
            };
        }
    }
}
