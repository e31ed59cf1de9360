namespace Zenrilin.DataProviders
{
    using System.Collections.Generic;

    /// <summary>
    /// Encapsulates a source table/view, destination table/view and a list of columns (columns can map to different names in the destination table) to perform a table
    /// copy operation
    /// </summary>
    /// <example>
    /// Here is an example of such a mapping:
    ///
    /// [
    ///  {
    ///      "SourceTable": "dbo.Product_Backup",
    ///      "DestTable": "dbo.Product",
    ///      "Columns": [{"SourceColumn": "id", "DestColumn": "id"}, {"SourceColumn": "name", "DestColumn":"name"}, {"SourceColumn": "category_id", "DestColumn":"category_id"}]
    ///  },
    ///  {
    ///      "SourceTable": "dbo.Product_Relationship_Backup",
    ///      "DestTable": "dbo.Product_Relationship",
    ///      "Columns": [{"SourceColumn": "id", "DestColumn": "id"}, {"SourceColumn": "parent_product_id", "DestColumn":"parent_product_id"}, {"SourceColumn": "child_product_id", "DestColumn":"child_product_id"}]
    ///  }
    /// ]
    ///
    /// Also, here is an example where destination column names and source column names match, thus they can be skipped in the mapping:
    ///
    /// [
    ///  {
    ///      "SourceTable": "dbo.Product_Backup",
    ///      "DestTable": "dbo.Product",
    ///      "Columns": [{"SourceColumn": "id"}, {"SourceColumn": "name"}, {"SourceColumn": "category_id"}]
    ///  },
    ///  {
    ///      "SourceTable": "dbo.Product_Relationship_Backup",
    ///      "DestTable": "dbo.Product_Relationship",
    ///      "Columns": [{"SourceColumn": "id"}, {"SourceColumn": "parent_product_id"}, {"SourceColumn": "child_product_id"}]
    ///  }
    /// ]
    ///
    /// Also, if you have a table with a subset of the columns that are in the destination table, you may skip the properties completely:
    ///
    /// [
    ///  {
    ///      "SourceTable": "dbo.Product_Backup",
    ///      "DestTable": "dbo.Product"
    ///  },
    ///  {
    ///      "SourceTable": "dbo.Product_Relationship_Backup",
    ///      "DestTable": "dbo.Product_Relationship"
    ///  }
    /// ]
    ///
    /// </example>
    public class TableCopyMapping
    {
        /// <summary>
        /// Gets or sets the name of the schema of the source table (i.e. "dbo")
        /// </summary>
        public string? SourceSchema { get; set; }

        /// <summary>
        /// Gets or sets the name of the source table (i.e. "Product_Backup")
        /// </summary>
        public string SourceTable { get; set; }

        /// <summary>
        /// Gets or sets the name of the schema of the destination table (if no schema is provided, "dbo" is assumed)
        /// </summary>
        public string? DestSchema { get; set; }

        /// <summary>
        /// Gets or sets the name of the destination table (i.e. "Product")
        /// </summary>
        public string DestTable { get; set; }

        /// <summary>
        /// Gets or sets the batch tag to set (if the <see cref="BatchTagColumn"/> property is not empty or <c>null</c>).
        /// If a batch tag column is supplied, but no batch tag, a random guid will be generated.
        /// </summary>
        public string? BatchTag { get; set; }

        /// <summary>
        /// If supplied, specified the name of the batch tag column in the target.
        /// </summary>
        public string? BatchTagColumn { get; set; }

        /// <summary>
        /// Gets or sets the collection of columns
        /// </summary>
        /// <remarks>
        /// IMPORTANT:
        /// If this collection is empty or <c>null</c>, the migration tool will generate a mapping (when both tables have matching column names). 
        /// </remarks>
        public List<ColumnMapping>? Columns { get; set; }
    }
}
