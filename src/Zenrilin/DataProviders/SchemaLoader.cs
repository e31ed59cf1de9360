/*
 * Wraps one connection for browsing its schema. Each method creates a fresh provider from the
 * connection, runs its request and disposes the provider on return, so nothing is shared between
 * calls. FillInTableMetadata makes two requests on the same provider: first the columns, then the
 * key.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zenrilin.Specification;
using ForeignKey = Zenrilin.Specification.ForeignKey;

namespace Zenrilin.DataProviders
{
    /// <summary>
    /// Reads a connection's schema: its tables and views, their columns and its foreign keys.
    /// </summary>
    public class SchemaLoader(Connection connection)
    {
        public async Task<List<SchemaObject>> GetTables()
        {
            using var dataProvider = ProviderConfig.CreateDataProvider(connection);
            return await dataProvider.GetTables();
        }

        public async Task<List<SchemaObject>> GetTablesAndViews()
        {
            using var dataProvider = ProviderConfig.CreateDataProvider(connection);
            return await dataProvider.GetTablesAndViews();
        }

        public async Task<List<ForeignKey>> GetForeignKeys()
        {
            using var dataProvider = ProviderConfig.CreateDataProvider(connection);
            return await dataProvider.GetForeignKeys();
        }

        /// <summary>
        /// Fills in the object's columns, marking those of its primary key.
        /// </summary>
        public async Task FillInTableMetadata(SchemaObject schemaObject)
        {
            using var dataProvider = ProviderConfig.CreateDataProvider(connection);
            // The object's column list is replaced with a newly read one.
            schemaObject.Columns = await dataProvider.GetTableColumns(schemaObject.Schema, schemaObject.ObjectName);
            var primaryKey = await dataProvider.GetTablePrimaryKeyColumns(schemaObject.Schema, schemaObject.ObjectName);
            // Only key columns are set to true. The others keep the flag they were read with,
            // unlike BuildSimpleQuery, which sets every column's flag.
            foreach (var column in schemaObject.Columns.Where(c => primaryKey.Contains(c.Name)))
                column.IsPrimaryKey = true;
        }
    }
}
