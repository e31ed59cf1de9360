using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;
using Zenrilin.Models;

namespace Zenrilin.Specification
{
    /// <remarks>Instances are shared between ASP.NET and Dart; be sure to apply obfuscation that matches Dart properties after changing this.</remarks>
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class Report
    {
        public string ReportName { get; set; }

        public string Description { get; set; }

        public string QueryName { get; set; }

        /// <summary>
        /// Can be "Table" or "Chart".  The "Table" setting is obsolete; it will be saved that way by the UI on purpose for backwards compatibility with mobile clients in production.
        /// </summary>
        public string Type { get; set; }

        public bool RowLevelSecurityEnabled { get; set; }

        /// <summary>
        /// Renderable: Entries
        /// </summary>
        public Chart Chart { get; set; }

        public Table Table { get; set; }
        public Crosstab Crosstab { get; set; }

        [JsonIgnore]
        public static readonly string ChartType = "Chart"; 
        [JsonIgnore]
        public static readonly string TableType = "Table"; 
        [JsonIgnore]
        public static readonly string CrosstabType = "Crosstab";

        /// <summary>
        /// Supports both GridEase SaaS and iOS GridEase version 2021-era data structures.
        /// </summary>
        public string GetReportType()
        {
            if (Chart != null)
                return ChartType;
            if (Crosstab != null)
                return CrosstabType;
            if (Table != null)
                return TableType;
            return Type;
        }

        /// <summary>
        /// Upgrades old table reports with no views into a single "Default View" built from the
        /// table's legacy settings, then makes sure every view has an Id.
        /// </summary>
        public void Fixup()
        {
            if (Table != null)
            {
                if (Table.Views == null)
                {
                    var view = new ReportView
                    {
                        Title = "Default View",
                        Groups = Table.Groups,
                        Sorts = Table.Sorts,
                        Filter = Table.Filter,
                        FrozenColumnCount = Table.FrozenColumnCount,
                        Columns = new List<ViewColumn>()
                    };
                    // Throws if Table.Columns is null while Views is null.
                    foreach (var column in Table.Columns)
                    {
                        // Every migrated column starts at width 100 and keeps its hidden flag.
                        var col = new ViewColumn { ValueId = column.Id, Hidden = column.Hidden, Width = 100 };
                        view.Columns.Add(col);
                    }
                    Table.Views = new List<ReportView> { view };
                }

                foreach (var view in Table.Views)
                {
                    // Existing Ids are kept, so running Fixup again does not change view
                    // identities.
                    view.Id ??= IdUtils.Generate8CharId();
                }
            }
        }
    }
}
