/*
 * Defines a sheet bound to a query: its column values, saved views, optional editing form,
 * webhooks and permission flags. Fixup gives older sheets that have no views a default view built
 * from their columns, and makes sure every view has an Id. RenameQueryReferences updates the
 * dropdown query names stored in the columns.
 */
using System.Collections.Generic;
using System.Reflection;
using Zenrilin.Models;

namespace Zenrilin.Specification
{
    /// <remarks>Instances are shared between ASP.NET and Dart; be sure to apply obfuscation that matches Dart properties after changing this.</remarks>
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class Sheet
    {
        public string SheetName { get; set; }
        public string Description { get; set; }
        public string QueryName { get; set; }
        public List<Value> Columns { get; set; }
        public List<SheetView> Views { get; set; }
        public string Form { get; set; } // Optional form name used to edit spreadsheet.
        public List<Webhook> Webhooks { get; set; }
        public bool RowLevelSecurityEnabled { get; set; }
        public bool DenyCreate { get; set; }
        public bool DenyUpdate { get; set; }
        public bool DenyDelete { get; set; }
        
        public Sheet ShallowClone()
        {
            // MemberwiseClone copies references, so the clone shares the Columns, Views and
            // Webhooks lists with the original.
            return (Sheet)MemberwiseClone();
        }

        public bool AreAllViewsLocked()
        {
            // A null Views list counts as all locked. An empty list also gives true, because
            // TrueForAll returns true when there are no elements.
            if (Views == null)
                return true;
            return Views.TrueForAll(view => view.ViewType == SheetViewType.Locked);
        }

        public bool RenameQueryReferences(string oldName, string newName)
        {
            var modified = false;
            if (Columns != null)
            {
                foreach (var value in Columns)
                {
                    // The match is case-sensitive, and every matching column is renamed, not just
                    // the first.
                    if (value.AvailableValues?.AvailableValuesQuery?.QueryName == oldName)
                    {
                        value.AvailableValues.AvailableValuesQuery.QueryName = newName;
                        modified = true;
                    }
                }
            }

            return modified;
        }

        // Supports backwards compatibility with older clients.
        public void Fixup()
        {
            if (Views == null)
            {
                var view = new SheetView
                {
                    Title = "Default View", FrozenColumnCount = 0, Columns = new List<ViewColumn>()
                };
                // A null Columns list throws here. Each column becomes a ViewColumn of width 100
                // that keeps its Hidden flag, in the original column order.
                foreach (var column in Columns)
                {
                    var col = new ViewColumn { ValueId = column.Id, Hidden = column.Hidden, Width = 100 };
                    view.Columns.Add(col);
                }

                Views = new List<SheetView> { view };
            }

            foreach (var view in Views)
            {
                // Only missing Ids are generated, so running Fixup again leaves existing view Ids
                // unchanged.
                view.Id ??= IdUtils.Generate8CharId();
            }
        }
    }
}
