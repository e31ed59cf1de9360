using System.Reflection;

namespace Zenrilin.Specification
{
    /// <remarks>Instances are shared between ASP.NET and Dart; be sure to apply obfuscation that matches Dart properties after changing this.</remarks>
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class FormStyle
    {
        public string Theme { get; set; } //"custom", "light", "farm", "dark"
        public int BackgroundImage { get; set; }
        public int BackgroundColor { get; set; }
        /// <summary>
        /// 0 means automatic width; any positive value is a width in pixels.
        /// </summary>
        public int Width { get; set; } //0 = auto, over 0 is in pixels
    }
}
