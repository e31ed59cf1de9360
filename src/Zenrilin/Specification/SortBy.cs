using System.Reflection;

namespace Zenrilin.Specification
{
    /// <remarks>Instances are shared between ASP.NET and Dart; be sure to apply obfuscation that matches Dart properties after changing this.</remarks>
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class SortBy
    {
        /// <summary>
        /// This is the legacy field name; is only used for legacy views with deprecated method.
        /// </summary>
        public string FieldName { get; set; }

        /// <summary>
        /// Id is what current views sort by; FieldName is kept only for legacy views.
        /// </summary>
        public string Id { get; set; }
        public bool Descending { get; set; }
    }
}
