using System.Reflection;

namespace Zenrilin.Specification
{
    /// <remarks>Instances are shared between ASP.NET and Dart; be sure to apply obfuscation that matches Dart properties after changing this.</remarks>
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class Group
    {
        public string Id { get; set; }
        /// <summary>
        /// This is the legacy field name; is only used for legacy views with deprecated method.
        /// </summary>
        public string GroupByField { get; set; }
        /// <summary>
        /// This is the legacy field name; is only used for legacy views with deprecated method.
        /// </summary>
        public string CaptionField { get; set; }

        public SortBy[] Sorting { get; set; }
        public Filter[] Filters { get; set; }
    }
}
