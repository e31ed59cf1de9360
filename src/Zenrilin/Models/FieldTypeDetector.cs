namespace Zenrilin.Models
{
  /// <summary>
  /// Works out the data type of each column of a data file from its values.
  /// </summary>
  public partial class FieldTypeDetector
  {
    /// <summary>
    /// The lower-case texts that read as true; any other text of a boolean column reads as false.
    /// </summary>
    public static readonly HashSet<string> trueValues = new HashSet<string> { "true", "t", "yes", "y", "1", "on" };
  }
}
