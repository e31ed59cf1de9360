using System.Reflection;
using Newtonsoft.Json;

namespace Zenrilin.Specification
{
    /// <remarks>Instances are shared between ASP.NET and Dart; be sure to apply obfuscation that matches Dart properties after changing this.</remarks>
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public abstract class FormItem
    {
        /// <summary>
        /// Layout base type; concrete items are Section, FieldItem and Instructions, and Form.Fixup
        /// treats each kind differently.
        /// </summary>
        public string Id { get; set; }
        /// <summary>
        /// Height 0 means unset, and Form.Fixup may replace it with a default height.
        /// </summary>
        public int Width { get; set; }
        public int Height { get; set; }
        public bool FullWidth { get; set; }
        public bool HeightAdjustable { get; set; }
        public FormItemType SpecialType { get; set; }
    }
}
