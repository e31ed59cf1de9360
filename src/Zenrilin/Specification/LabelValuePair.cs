using System.Reflection;

namespace Zenrilin.Specification
{
    /// <remarks>Instances are shared between ASP.NET and Dart; be sure to apply obfuscation that matches Dart properties after changing this.</remarks>
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class LabelValuePair
    {
        public object Value { get; set; }
        public string Label { get; set; }

        public LabelValuePair()
        {
        }

        public LabelValuePair(object value, string label)
        {
            Value = value;
            Label = label;
        }
        
        /// <summary>
        /// When there is no label, the trimmed value text is shown; a null Value with no label
        /// throws.
        /// </summary>
        public override string ToString()
        {
            if (string.IsNullOrEmpty(Label))
                return Value.ToString()!.Trim();
            return Label;
        }

        /// <summary>
        /// A shallow copy, so a reference-type Value is shared by the original and the clone.
        /// </summary>
        public LabelValuePair ShallowClone()
        {
            return (LabelValuePair) MemberwiseClone();
        }
    }
}
