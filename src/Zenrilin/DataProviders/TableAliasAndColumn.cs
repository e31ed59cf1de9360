namespace Zenrilin.DataProviders
{
    /// <summary>
    /// Represents a column qualified by a table alias (e.g. "c.FirstName")
    /// </summary>
    internal class TableAliasAndColumn
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="tableAlias">The table alias</param>
        /// <param name="column">The column name</param>
        public TableAliasAndColumn(string tableAlias, string column)
        {
            // Both parts are stored as given, with no checking or escaping.
            this.TableAlias = tableAlias;
            this.Column = column;
        }

        /// <summary>
        /// Gets or sets the table alias
        /// </summary>
        public string TableAlias { get; set; }

        /// <summary>
        /// Gets or sets the column name
        /// </summary>
        public string Column { get; set; }

        /// <summary>
        /// Returns the alias and column in the format "TableAlias.Column"
        /// </summary>
        /// <returns>A string representing the aliased column</returns>
        public override string ToString()
        {
            // For example, "c" and "FirstName" give "c.FirstName". A null alias gives
            // ".FirstName", and neither part is escaped.
            return this.TableAlias + "." + this.Column;
        }
    }
}
