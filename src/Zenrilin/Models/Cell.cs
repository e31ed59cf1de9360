namespace Zenrilin.Models
{
  /// <summary>
  /// One cell: its raw value, plus an optional formatted string for display.
  /// </summary>
  public class Cell
  {
    /// <summary>
    /// Value of the cell (can be numbers, strings, DataTime, etc.)
    /// </summary>
    public object RawValue { get; set; }

    /// <summary>
    /// String representation of Value obtained after formatting it.
    /// FormattedValue may be null if no formatting is applied.
    /// </summary>
    public string FormattedValue { get; set; }
  }
}
