/*
 * Describes an uploaded CSV by its temp-file key, first record, preview records, detected field
 * types and candidate key column indexes.
 */
using Zenrilin.Specification;

namespace Zenrilin.Models
{
  public class DataFile
  {
    public string Key { get; set; }
    public string[] FirstRecord { get; set; }
    public DataType[] FieldTypes { get; set; }
    public int RecordCount { get; set; }
    public List<string[]> InitialRecords { get; set; }
    public List<int> PrimaryKeyCandidates { get; set; }
  }
}
