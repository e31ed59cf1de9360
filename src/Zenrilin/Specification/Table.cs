using System.Collections.Generic;
using Zenrilin.Attributes;
using Newtonsoft.Json;
using System.Reflection;

namespace Zenrilin.Specification
{
    /// <remarks>Instances are shared between ASP.NET and Dart; be sure to apply obfuscation that matches Dart properties after changing this.</remarks>
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class Table
    {
        public List<Value> Columns { get; set; }
        public List<ReportView> Views { get; set; }

        /// <remarks>
        /// In older versions of Report Designer (having the "Type" property equal to just "Table"), we would typically
        /// also provide pivot-table tables.  But our current (iOS "2022 R1") Report Designer only produces stacked
        /// tables, but older SaaS reports may have been non-stacked.  So we need to be careful about migrating those
        /// somehow.
        /// </remarks>
        [ClientLibHidden]
        [JsonIgnore]
        public int FrozenColumnCount { get; set; }
        /// <summary>
        /// Groups, Sorts and Filter are legacy settings; Report.Fixup copies them into the default
        /// view when Views is null.
        /// </summary>
        [ClientLibHidden]
        public List<Group> Groups { get; set; }
        [ClientLibHidden]
        public List<SortBy> Sorts { get; set; }
        [ClientLibHidden]
        public CompoundCriterion Filter { get; set; }
    }
}
