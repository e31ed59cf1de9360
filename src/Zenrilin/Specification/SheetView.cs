using System.Collections.Generic;

namespace Zenrilin.Specification
{
    /// <remarks>Instances are shared between ASP.NET and Dart; be sure to apply obfuscation that matches Dart properties after changing this.</remarks>
    public class SheetView
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public SheetViewType ViewType { get; set; }
        public List<ViewColumn> Columns { get; set; }
        public List<Group> Groups { get; set; }
        public List<SortBy> Sorts { get; set; }
        public CompoundCriterion Filter { get; set; }
        public int FrozenColumnCount { get; set; }
    }
}
