using System.Reflection;

namespace Zenrilin.Specification
{
    /// <remarks>Instances are shared between ASP.NET and Dart; be sure to apply obfuscation that matches Dart properties after changing this.</remarks>
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class FieldItem : FormItem
    {
        /// <summary>
        /// Name of a Value in the form's Fields list; Form.Fixup matches on it to choose the item's
        /// height.
        /// </summary>
        public string ValueField { get; set; }
    }
}
