namespace Zenrilin.DataProviders
{
    /// <summary>
    /// Maps a source column to a destination column in a table copy operation
    /// </summary>
    public class ColumnMapping
    {
        /// <summary>
        /// Gets or sets the name of the source column
        /// </summary>
        public string SourceColumn { get; set; }

        /// <summary>
        /// Gets or sets the name of the destination column
        /// </summary>
        public string DestColumn { get; set; }
    }
}
