using System.Collections.Generic;
using System.Reflection;

namespace Zenrilin.Specification
{
    /// <remarks>Instances are shared between ASP.NET and Dart; be sure to apply obfuscation that matches Dart properties after changing this.</remarks>
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class Filter
    {
        /// <summary>
        /// This is the legacy field name; is only used for legacy views with deprecated method.
        /// </summary>
        public string FieldName { get; set; }

        /// <summary>
        /// ColumnId is what current views filter by; FieldName is kept only for legacy views.
        /// </summary>
        public string ColumnId { get; set; }
        public FilterOp Operator { get; set; }
        /// <summary>
        /// Holds untyped values, so what each entry is depends on the operator and the column type.
        /// </summary>
        public List<object> Values { get; set; }
    }
}
