using System;
using System.Linq;
using Zenrilin.Specification;

namespace Zenrilin.DataProviders
{
    /// <summary>
    /// A record changed by someone else since it was read: the update matched no single row.
    /// </summary>
    public class ConflictingUpdateException : ApplicationException
    {
        private readonly string schemaName;
        private readonly string tableName;
        private readonly Column[] tableColumns;

        public ConflictingUpdateException(string message, string schemaName, string tableName, Column[] tableColumns) : base(message)
        {
            this.schemaName = schemaName;
            this.tableName = tableName;
            this.tableColumns = tableColumns;
        }

        /// <summary>
        /// The table and its columns, for the log.
        /// </summary>
        public string GetAdditionalInfo()
        {
            string table = string.IsNullOrEmpty(schemaName) ? tableName : schemaName + "." + tableName;
            return $"Table {table} ({string.Join(", ", (tableColumns ?? []).Select(c => c.Name))})";
        }
    }

    /// <summary>
    /// The record asked for by its primary key is not there (any more).
    /// </summary>
    public class RecordNotFoundException : ApplicationException
    {
        public RecordNotFoundException() : base("The record was not found. Someone else may have deleted it.") { }
    }
}
