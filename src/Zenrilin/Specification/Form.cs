/*
 * Holds a form definition: its bound query, field values, layout rows, rules, line item grids,
 * webhooks and access flags. RenameQueryReferences rewrites query names stored in field dropdown
 * sources and in line item grids, and reports whether anything changed. Fixup walks every row item
 * and fills in layout defaults, looking up each field item's Value through its ValueField. It
 * therefore relies on Rows and Fields using the same field names.
 */
using System.Collections.Generic;
using System.Reflection;

namespace Zenrilin.Specification
{
    /// <remarks>Instances are shared between ASP.NET and Dart; be sure to apply obfuscation that matches Dart properties after changing this.</remarks>
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class Form
    {
        public string FormName { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public Logo Logo { get; set; }
        public string QueryName { get; set; }
        public List<Value> Fields { get; set; }
        public List<FormRow> Rows { get; set; }
        public List<Rule> Rules { get; set; }
        public List<Rule> SubmitRules { get; set; }
        public string LayoutStyle { get; set; }
        public FormStyle FormStyle { get; set; }
        public List<LineItemsTable> LineItemsTables { get; set; }
        public List<Webhook> Webhooks { get; set; }
        public string EmbedToken { get; set; }
        public string RedirectUrl { get; set; }
        public string SuccessMessage { get; set; }
        public bool RowLevelSecurityEnabled { get; set; }

        public bool DenyView { get; set; }
        public bool DenyCreate { get; set; }
        public bool DenyUpdate { get; set; }
        public bool DenyDelete { get; set; }

        /// <summary>
        /// Matching is ordinal and case-sensitive, and Form.QueryName itself is left unchanged.
        /// Returns true if at least one reference was replaced.
        /// </summary>
        public bool RenameQueryReferences(string oldName, string newName)
        {
            var modified = false;
            if (Fields != null)
            {
                foreach (var v in Fields)
                {
                    // The loop does not stop at the first match, so every value that uses the old
                    // query is renamed.
                    if (v.AvailableValues?.AvailableValuesQuery?.QueryName == oldName)
                    {
                        v.AvailableValues.AvailableValuesQuery.QueryName = newName;
                        modified = true;
                    }
                }
            }

            if (LineItemsTables != null)
            {
                foreach (var v in LineItemsTables)
                {
                    if (v.QueryName == oldName)
                    {
                        v.QueryName = newName;
                        modified = true;
                    }
                }
            }

            return modified;
        }

        /// <summary>
        /// Guarantees full-width sections, and automatically set the height of text box fields to values that are friendly.  This is convenient for apps that we don't want to set these properties field-by-field.
        /// </summary>
        public void Fixup()
        {
            // Later values with the same ValueField overwrite earlier ones, so the last duplicate
            // wins. A Value whose ValueField is null makes the dictionary indexer throw
            // ArgumentNullException.
            var fieldsByName = new Dictionary<string, Value>();
            if (Fields != null)
            {
                foreach (var value in Fields)
                    fieldsByName[value.ValueField!] = value;
            }
            if (Rows != null)
            {
                foreach (var row in Rows)
                {
                    if (row.Items != null)
                    {
                        foreach (var item in row.Items)
                        {
                            // check for special cases
                            if (item is Section)
                            {
                                // Sections are always made full-width and get no height default,
                                // whatever their SpecialType.
                                item.FullWidth = true;
                                continue;
                            }

                            // Only a Height of 0 is treated as unset and replaced by 270; any
                            // height already set is kept.
                            if (item.SpecialType == FormItemType.LineItems)
                            {
                                item.HeightAdjustable = true;
                                if (item.Height == 0)
                                    item.Height = 270;
                                continue;
                            }
                            
                            // Field items whose ValueField is null or missing from Fields are left
                            // unchanged, and so are Instructions items.
                            if (item is FieldItem fieldItem &&
                                fieldItem.ValueField is not null &&
                                fieldsByName.ContainsKey(fieldItem.ValueField))
                            {
                                var field = fieldsByName[fieldItem.ValueField];
                                // Only multiline text boxes and formatted text get an adjustable
                                // height. For example, a multiline field with Height 0 becomes
                                // 150, formatted text becomes 300, and a set Height such as 200 is
                                // kept.
                                if (field.InputType is InputType.MultilineTextbox or InputType.FormattedText)
                                {
                                    item.HeightAdjustable = true;
                                    if (item.Height == 0)
                                        item.Height = field.InputType is InputType.MultilineTextbox ? 150 : 300;
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
