using System;
using System.Reflection;

namespace Zenrilin.Models.Formula
{
  /// <summary>
  /// Resolves what a formula names: the functions of the function table, and through the
  /// subclass, its field names. Formulas reach no other members and no classes.
  /// </summary>
  public abstract class Resolver : FormulaParser.IResolver
  {
    public virtual MethodInfo? ResolveFunction(string functionName, Type[] argTypes)
    {
      return typeof(FormulaParser.Functions).GetMethod(functionName.ToUpperInvariant(), BindingFlags.Public | BindingFlags.Static, null, argTypes, null);
    }

    public virtual MethodInfo ResolveMemberFunction(Type declaringType, string functionName, Type[] argTypes)
    {
      throw new FormulaParser.ParserException($"{declaringType.Name} has no function {functionName}.");
    }

    public virtual MemberInfo? ResolveIdentifier(string identifier) => null;

    public virtual object? GetMemberValue(object obj, string identifier) => null;

    public virtual Type? GetMemberType(Type type, string identifier) => null;

    public abstract string GetCaseSensitiveName(string identifier);

    public abstract Type GetIdentifierType(string identifier);

    public abstract object GetIdentifierValue(string identifier);
  }
}

namespace Zenrilin.Models.Formula.Functions
{
  public static class ValueConversions
  {
    /// <summary>
    /// A column value as the formula functions take it: DBNull as null, numbers as int or double,
    /// DateTimeOffset as DateTime; dates as ISO text when asked.
    /// </summary>
    public static object ConvertToSupportedTypeOrNull(this object value, bool convertDatesToString)
    {
      object converted = value switch
      {
        null or DBNull => null,
        decimal or float => Convert.ToDouble(value),
        long or short or byte or sbyte or ushort or uint when Convert.ToInt64(value) is >= int.MinValue and <= int.MaxValue => Convert.ToInt32(value),
        long or ulong or uint => Convert.ToDouble(value),
        DateTimeOffset offset => offset.DateTime,
        _ => value
      };
      return convertDatesToString && converted is DateTime date ? date.ToString("o") : converted;
    }
  }
}
