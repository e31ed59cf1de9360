using System.Reflection;

namespace Zenrilin.Specification
{
    /// <remarks>Instances are shared between ASP.NET and Dart; be sure to apply obfuscation that matches Dart properties after changing this.</remarks>
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class FieldAndLabel
    {
        public string Field { get; set; }
        public string Label { get; set; }

        public FieldAndLabel()
        {
        }

        public FieldAndLabel(string field, string label)
        {
            Field = field;
            Label = label;
        }

        /// <summary>
        /// Label wins when it is non-empty; an empty Label falls back to Field, and
        /// "&lt;invalid&gt;" appears only when both are null.
        /// </summary>
        public override string ToString()
        {
            if (Field == null && Label == null)
                return "<invalid>";
            if (!string.IsNullOrEmpty(Label))
                return Label;
            return Field;
        }
    }
}
