/*
 * Describes one output field of a query: its name, label, format, optional formula and data type,
 * plus two computed flags that JSON serialization skips and the client library hides.
 */
using System.Reflection;
using Zenrilin.Attributes;
using Newtonsoft.Json;

namespace Zenrilin.Specification
{
    /// <remarks>Instances are shared between ASP.NET and Dart; be sure to apply obfuscation that matches Dart properties after changing this.</remarks>
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class Field
    {
        public string FieldName { get; set; }
        public string Label { get; set; }
        public string Format { get; set; }
        public string Formula { get; set; }
        public DataType DataType { get; set; }
        public string ParentField { get; set; }

        public override string ToString()
        {
            return FieldName;
        }

        public Field()
        {
        }

        /// <summary>
        /// Sets only these three members; Label, Format and ParentField stay null.
        /// </summary>
        public Field(string fieldName, string formula, DataType dataType)
        {
            FieldName = fieldName;
            Formula = formula;
            DataType = dataType;
        }

        [ClientLibHidden]
        [JsonIgnore]
        public bool IsNumeric
        {
            // Only Integer and Real count as numeric; every other DataType value gives false.
            get => DataType == DataType.Integer || DataType == DataType.Real;
        }

        [ClientLibHidden]
        [JsonIgnore]
        public bool IsCalculatedField 
        {
            // A null or empty Formula means the field is not calculated.
            get => !string.IsNullOrEmpty(Formula);
        }
    }
}
