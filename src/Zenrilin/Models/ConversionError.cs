using Zenrilin.Specification;

namespace Zenrilin.Models
{
  /// <summary>
  /// A value of a data file that does not convert to the type chosen for its column.
  /// </summary>
  public class ConversionError
  {
    /// <summary>The record's index in the file, the header line counted.</summary>
    public int RecordIndex { get; set; }
    public int FieldIndex { get; set; }
    public string FieldName { get; set; }
    public string Value { get; set; }
    public DataType DataType { get; set; }
    public string Message { get; set; }
  }
}
