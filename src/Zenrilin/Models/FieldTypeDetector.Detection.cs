/*
 * Works out column types from parsed records and checks the records against chosen types.
 * startIndex skips a header row. Data and Values share that skip, and Values also drops short rows
 * and blank cells, so Detect, GetMaxTextLength and GetValueRange see only non-blank values.
 * Converts is the one test that both Detect and TryApplyFieldTypes use. Types from Detect
 * therefore give no errors from TryApplyFieldTypes with the same culture.
 */
using System.Globalization;
using Zenrilin.Specification;

namespace Zenrilin.Models
{
  public partial class FieldTypeDetector
  {
    /// <summary>
    /// Bool detection compares trimmed, lower-cased values with these words. Digits are not in the
    /// set, so a 0/1 column is detected as Integer first.
    /// </summary>
    private static readonly HashSet<string> booleanValues = new HashSet<string> { "true", "false", "t", "f", "yes", "no", "y", "n", "on", "off" };

    private readonly List<string[]> records;
    private readonly int startIndex;

    /// <param name="records">The records of the file.</param>
    /// <param name="startIndex">The first record that holds data: 1 when the first is a header.</param>
    public FieldTypeDetector(List<string[]> records, int startIndex)
    {
      this.records = records;
      this.startIndex = startIndex;
    }

    /// <summary>
    /// For each column, the narrowest type all of its non-blank values convert to: Integer, Real,
    /// Bool, Date, else Text. Numbers are read with the invariant culture, as the import writes
    /// them; dates with the given culture.
    /// </summary>
    public DataType[] Detect(string culture)
    {
      // A null culture becomes the empty name, which GetCultureInfo maps to the invariant culture.
      // An unknown name throws CultureNotFoundException.
      var cultureInfo = CultureInfo.GetCultureInfo(culture ?? "");
      // ColumnCount is the width of the widest record, the header included. A header with more
      // names than any data row therefore gets extra columns typed Text.
      var types = new DataType[ColumnCount];
      for (int column = 0; column < types.Length; column++)
      {
        var values = Values(column).ToList();
        // Types are tried narrowest first, and the first one every value converts to wins. For
        // example, "3" and "4.5" fail Integer at "4.5" and pass Real. A column with only blanks is
        // Text.
        types[column] = values.Count == 0 ? DataType.Text
          : new[] { DataType.Integer, DataType.Real, DataType.Bool, DataType.Date }.FirstOrDefault(type => values.All(v => Converts(v, type, cultureInfo)), DataType.Text);
      }
      return types;
    }

    public bool AreColumnValuesDistinct(int column)
    {
      // Unlike Values, this counts short rows and blanks as empty text, so any missing or blank
      // cell makes the column not distinct. The comparison is case-sensitive, so "A" and "a" count
      // as distinct.
      var values = Data.Select(r => column < r.Length ? r[column] : "").ToList();
      return values.All(v => !string.IsNullOrWhiteSpace(v)) && values.Distinct().Count() == values.Count;
    }

    public List<ConversionError> TryApplyFieldTypes(DataType[] dataTypes, string culture)
    {
      var cultureInfo = CultureInfo.GetCultureInfo(culture ?? "");
      var errors = new List<ConversionError>();
      // RecordIndex is the position in records, so with a header the first data row reports 1.
      for (int index = startIndex; index < records.Count; index++)
      {
        string[] record = records[index];
        for (int column = 0; column < dataTypes.Length && column < record.Length; column++)
        {
          string value = record[column];
          // Blank values are never errors. Columns beyond dataTypes, and cells missing from a
          // short record, are not checked. FieldName comes from the header row when there is one
          // and it is wide enough; otherwise it is "Field n", counted from 1.
          if (!string.IsNullOrWhiteSpace(value) && !Converts(value, dataTypes[column], cultureInfo))
            errors.Add(new ConversionError
            {
              RecordIndex = index,
              FieldIndex = column,
              FieldName = startIndex > 0 && column < records[0].Length ? records[0][column] : $"Field {column + 1}",
              Value = value,
              DataType = dataTypes[column],
              Message = $"\"{value}\" is not a valid {dataTypes[column]} value."
            });
        }
      }
      return errors;
    }

    /// <summary>
    /// A column with no non-blank values gives 0. The length counts the untrimmed text.
    /// </summary>
    public int GetMaxTextLength(int column) => Values(column).Select(v => v.Length).DefaultIfEmpty(0).Max();

    public void GetValueRange(int column, out double min, out double max)
    {
      // Values that don't parse as invariant numbers are skipped. For example, "5", "x" and "-2"
      // give min -2 and max 5. With no numbers left, the range is 0 to 0.
      var numbers = Values(column).Select(v => double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : (double?)null)
        .Where(d => d.HasValue).Select(d => d!.Value).DefaultIfEmpty(0).ToList();
      min = numbers.Min();
      max = numbers.Max();
    }

    private static bool Converts(string value, DataType type, CultureInfo culture)
    {
      // Trimming lets padded values such as " 7 " convert, while the stored text keeps its spaces.
      value = value.Trim();
      // Date, DateTime and DateTimeTZ share the same culture-aware DateTime parse. Any other type,
      // such as Text, accepts every value.
      return type switch
      {
        DataType.Integer => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out _),
        DataType.Real => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _),
        DataType.Bool => booleanValues.Contains(value.ToLowerInvariant()),
        DataType.Date or DataType.DateTime or DataType.DateTimeTZ => DateTime.TryParse(value, culture, DateTimeStyles.None, out _),
        _ => true
      };
    }

    private IEnumerable<string[]> Data => records.Skip(startIndex);

    private int ColumnCount => records.Count == 0 ? 0 : records.Max(r => r.Length);

    private IEnumerable<string> Values(int column) => Data.Where(r => column < r.Length && !string.IsNullOrWhiteSpace(r[column])).Select(r => r[column]);
  }
}
