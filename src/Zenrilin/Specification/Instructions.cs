using System.Reflection;

namespace Zenrilin.Specification
{
    /// <remarks>Instances are shared between ASP.NET and Dart; be sure to apply obfuscation that matches Dart properties after changing this.</remarks>
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class Instructions : FormItem
    {
        /// <summary>
        /// Static text shown in the form layout; Form.Fixup applies no sizing rules to it.
        /// </summary>
        public string Text { get; set; }
    }
}
