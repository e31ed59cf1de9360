using System.Collections.Generic;
using Zenrilin.Models;

namespace Zenrilin.Specification
{
    /// <summary>
    /// Report Views are new in iOS GridEase 2022 R2.  Sheets already had Views.
    /// </summary>
    /// <remarks>Instances are shared between ASP.NET and Dart; be sure to apply obfuscation that matches Dart properties after changing this.</remarks>
    public class ReportView
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public List<ViewColumn> Columns { get; set; }
        public List<Group> Groups { get; set; }
        public List<SortBy> Sorts { get; set; }
        public CompoundCriterion Filter { get; set; }
        public int FrozenColumnCount { get; set; }
    }
}
