using System.Collections.Generic;
using Zenrilin.Specification;

namespace Zenrilin.DataProviders
{
    /// <summary>
    /// Rows read by a query, its fields, and whether the row limit left more rows unread.
    /// </summary>
    public class QueryResult
    {
        public List<object[]> Data { get; set; }
        public Field[] Fields { get; set; }
        public bool HasMoreRows { get; set; }
    }

    /// <summary>
    /// The fields a query answers and the names of its parameters, read without running it.
    /// </summary>
    public class QuerySchema
    {
        public Field[] Fields { get; set; }
        public List<string> Parameters { get; set; }
    }

    /// <summary>
    /// A form's or sheet's values, filled in from the foreign tables that its fields point to.
    /// </summary>
    public class ForeignTableValues
    {
        public string FormName { get; set; }
        public string SheetName { get; set; }
        public bool LineItemsTable { get; set; }
        public object[] Data { get; set; }
    }
}
