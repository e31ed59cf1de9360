using System.Globalization;
using FormulaParser;
using Zenrilin.DataProviders;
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
  
    /// <summary>
    /// Checks a calculated field's formula against the query's fields and answers its type. A
    /// syntax error, an unknown field or function and a type mismatch throw ParserException.
    /// </summary>
    public static DataType CheckFormula(Query query, string formula)
    {
      var fields = query.Fields ?? new List<Field>();
      var ordinals = new Dictionary<string, int>();
      for (int i = 0; i < fields.Count; i++)
        ordinals[fields[i].FieldName.ToLowerInvariant()] = i;

      var resolver = new JSFieldResolver(fields, ordinals, FormulaFlavor.Sheet);
      Node node = Parser.Parse(formula);
      node.Validate(resolver);
      Type type = node.GetResultType(resolver);
      if (type == typeof(string))
        return DataType.Text;
      if (type == typeof(int) || type == typeof(long))
        return DataType.Integer;
      if (type == typeof(double) || type == typeof(float) || type == typeof(decimal))
        return DataType.Real;
      if (type == typeof(bool))
        return DataType.Bool;
      if (type == typeof(DateTime))
        return DataType.DateTime;
      return DataType.Unknown;
    }
  }
}
