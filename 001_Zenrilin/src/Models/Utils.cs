using System.Globalization;
using Newtonsoft.Json;
using Zenrilin.Specification;

namespace Zenrilin.Models
{
  public static class Utils
  {
    /// <summary>
    /// A copy that shares nothing with the original, made through the specification serializer.
    /// </summary>
    public static T DeepClone<T>(T value)
    {
      string json = JsonConvert.SerializeObject(value, SpecificationSerializer.serializerSettings);
      return JsonConvert.DeserializeObject<T>(json, SpecificationSerializer.serializerSettings);
    }

    public static bool IsDateDataType(DataType dataType)
    {
      return dataType == DataType.Date || dataType == DataType.DateTime || dataType == DataType.DateTimeTZ;
    }

    /// <summary>
    /// Letters and underscore may start a CLS identifier; after the first character digits,
    /// combining marks and connector characters may follow too.
    /// </summary>
    public static bool IsClsCompliantIdentifierChar(char c, bool isFirst)
    {
      if (char.IsLetter(c) || c == '_')
        return true;
      if (isFirst)
        return false;
      switch (char.GetUnicodeCategory(c))
      {
        case UnicodeCategory.DecimalDigitNumber:
        case UnicodeCategory.NonSpacingMark:
        case UnicodeCategory.SpacingCombiningMark:
        case UnicodeCategory.ConnectorPunctuation:
        case UnicodeCategory.Format:
          return true;
        default:
          return false;
      }
    }
  }
}
