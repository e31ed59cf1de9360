namespace Zenrilin.Specification
{
    /// <remarks>Instances are shared between ASP.NET and Dart; be sure to apply obfuscation that matches Dart properties after changing this.</remarks>
    public class ForeignKey
    {
        public string ConstraintName { get; set; }
        public string Schema { get; set; }
        public string Table { get; set; }
        public string Column { get; set; }
        public bool IsUnique { get; set; }
        public string ForeignSchema { get; set; }
        public string ForeignTable { get; set; }
        public string ForeignColumn { get; set; }
        /// <summary>
        /// A relationship that a semantic layer declares but the database does not enforce.
        /// </summary>
        public bool IsSemantic { get; set; }

        /// <summary>
        /// Leaves IsUnique false; callers must set it separately after construction.
        /// </summary>
        public ForeignKey(string constraintName, string schema, string table, string column, string foreignSchema,
            string foreignTable, string foreignColumn)
        {
            ConstraintName = constraintName;
            Schema = schema;
            Table = table;
            Column = column;
            ForeignSchema = foreignSchema;
            ForeignTable = foreignTable;
            ForeignColumn = foreignColumn;
        }

        /// <summary>
        /// Shows only the constraint name, so two keys with the same name look the same in lists.
        /// </summary>
        public override string ToString()
        {
            return ConstraintName;
        }
    }
}
