using System.Reflection;

namespace Zenrilin.Specification
{
    /// <remarks>Instances are shared between ASP.NET and Dart; be sure to apply obfuscation that matches Dart properties after changing this.</remarks>
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class JoinCondition
    {
        public string Alias { get; set; }
        public string Column { get; set; }
        public string ForeignAlias { get; set; }
        public string ForeignColumn { get; set; }
        public string Operator { get; set; }
        /// <summary>
        /// Marks a condition that was detected rather than entered by the user.
        /// </summary>
        public bool AutoDetected { get; set; }
    }
}
