/*
 * Pairs a column name with a value and renders them as "Column = Value" text.
 */
using System;

namespace Zenrilin.Models
{
  public class ColumnAndValue
  {
    public string Column { get; set; }
    public object Value { get; set; }
    public override string ToString()
    {
      return Convert.ToString(Column) + " = " + Convert.ToString(Value);
    }
  }
}
