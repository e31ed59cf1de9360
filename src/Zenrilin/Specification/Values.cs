using System.Collections.Generic;
using System.Reflection;

namespace Zenrilin.Specification
{
    /// <remarks>Instances are shared between ASP.NET and Dart; be sure to apply obfuscation that matches Dart properties after changing this.</remarks>
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class Values
    {
        /// <summary>
        /// Values are kept as strings, whatever the parameter's DataType.
        /// </summary>
        public List<string> Items { get; set; }
    }
}
