/*
 * Holds the tables chosen in the query builder and the root of the criterion tree, and restores
 * the object links that JSON cannot carry. SetupBackPointers first points each field at its owning
 * table. It then walks the criterion tree recursively and resolves each leaf criterion's
 * FieldAlias to a DatabaseField found across all tables.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Zenrilin.Specification
{
    /// <remarks>Instances are shared between ASP.NET and Dart; be sure to apply obfuscation that matches Dart properties after changing this.</remarks>
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class QueryBuilderData
    {
        public List<DatabaseTable> Tables { get; set; }
        public CompoundCriterion CompoundCriterion { get; set; }

        /// <summary>
        /// Sets up the back-pointers in the data structures, since JSON doesn't allow back-pointers.
        /// </summary>
        public void SetupBackPointers()
        {
            if (Tables != null)
            {
                foreach (var table in Tables)
                {
                    if (table.Fields != null)
                    {
                        foreach (var field in table.Fields)
                        {
                            // Once this link is set, DatabaseField.ToString returns
                            // "TableAlias.FieldAlias" instead of the bare alias.
                            field.Table = table;
                        }
                    }
                }
            }

            SetupBackPointers(CompoundCriterion);
        }

        private void SetupBackPointers(CompoundCriterion compoundCriterion)
        {
            // A null criterion or a null child list is skipped, so a query without criteria passes
            // through unchanged.
            if (compoundCriterion != null && compoundCriterion.ChildCriteria != null)
            {
                foreach (var childCriteria in compoundCriterion.ChildCriteria)
                {
                    SetupBackPointers(childCriteria);
                }
            }
        }

        private void SetupBackPointers(Criterion criterion)
        {
            // Nested groups recurse back through the compound overload, so the tree can be any
            // depth.
            if (criterion is CompoundCriterion)
            {
                SetupBackPointers((CompoundCriterion)criterion);
                return;
            }

            // Leaves with an empty alias keep whatever Field they already had. An alias with no
            // matching field throws ApplicationException, which stops the rest of the setup.
            if (!string.IsNullOrEmpty(criterion.FieldAlias))
            {
                criterion.Field = FindFieldByAlias(criterion.FieldAlias);
                if (criterion.Field == null)
                    throw new ApplicationException("No field found with the alias \"" + criterion.FieldAlias + "\".");
            }
        }

        private DatabaseField FindFieldByAlias(string fieldAlias)
        {
            if (Tables != null)
            {
                foreach (var table in Tables)
                {
                    if (table.Fields != null)
                    {
                        foreach (var field in table.Fields)
                        {
                            // The match is ordinal and case-sensitive. If two tables hold the same
                            // field alias, the first table in list order wins.
                            if (field.Alias == fieldAlias)
                                return field;
                        }
                    }
                }
            }
            return null;
        }
    }
}
