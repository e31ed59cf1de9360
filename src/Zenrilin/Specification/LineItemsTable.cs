using System.Collections.Generic;
using System.Reflection;

namespace Zenrilin.Specification
{
    /// <summary>
    /// A line item grid allows the end user to edit a list of records from another table (like an order's line items).
    /// </summary>
    /// <remarks>Instances are shared between ASP.NET and Dart; be sure to apply obfuscation that matches Dart properties after changing this.</remarks>
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class LineItemsTable
    {
        /// <summary>
        /// The query to use to retrieve the records (such as just OrderLines).
        /// </summary>
        public string QueryName { get; set; }

        /// <summary>
        /// An optional title for the line items grid.
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// An optional description concisely explaining the lines items grid.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// When "null", the default is to use all foreign keys with matching columns.
        /// </summary>
        public List<ForeignKey> ForeignKeys { get; set; }

        /// <summary>
        /// Columns defines the grid's fields, while ViewColumns holds per-column display settings
        /// such as visibility and width.
        /// </summary>
        public List<Value> Columns { get; set; }
        public List<ViewColumn> ViewColumns { get; set; }
        public List<SortBy> Sorts { get; set; }
    }
}
