namespace Zenrilin.DataProviders
{
    using System.Collections.Generic;

    /// <summary>
    /// Represents a unique constraint
    /// </summary>
    public class UniqueConstraint
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public UniqueConstraint()
        {
            // The list starts empty so AddColumn can be called straight after construction.
            this.ColumnNames = new List<string>();
        }

        /// <summary>
        /// Gets or sets the constraint name
        /// </summary>
        public string? ConstraintName { get; set; }

        /// <summary>
        /// Gets or sets the name of the schema where the table is defined
        /// </summary>
        public string? SchemaName { get; set; }

        /// <summary>
        /// Gets or sets the name of the table where the constraint is defined
        /// </summary>
        public string? TableName { get; set; }

        /// <summary>
        /// Gets or sets the collection of column names that comprise part of the unique constraint (in the same order they
        /// appear in the unique constraint)
        /// </summary>
        public List<string> ColumnNames { get; set; }

        /// <summary>
        /// Adds a new column to the <see cref="ColumnNames"/> collection
        /// </summary>
        /// <param name="columnName">The name of the column</param>
        public void AddColumn(string columnName)
        {
            // The order of calls becomes the column order of the constraint. Duplicate names are
            // not filtered.
            this.ColumnNames.Add(columnName);
        }

        /// <summary>
        /// Overriden to just return the constraint name
        /// </summary>
        /// <returns>The constraint name</returns>
        public override string? ToString()
        {
            // Returns null when no name has been set, hence the nullable return type.
            return this.ConstraintName;
        }
    }
}
