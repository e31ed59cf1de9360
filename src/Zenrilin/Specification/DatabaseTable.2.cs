using System.Collections.Generic;
using System.Reflection;

namespace Zenrilin.Specification
{
    /// <remarks>Instances are shared between ASP.NET and Dart; be sure to apply obfuscation that matches Dart properties after changing this.</remarks>
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class DatabaseTable
    {
        public string Alias { get; set; }
        public string Schema { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Each field's Table back-pointer is only filled in by QueryBuilderData.SetupBackPointers,
        /// not by setting this list.
        /// </summary>
        public List<DatabaseField> Fields { get; set; }

        // Metadata
        public Column[] Columns { get; set; }
        public PrimaryKeyColumns PrimaryKeyColumns { get; set; }
        public ForeignKey[] ForeignKeys { get; set; }
        /// <summary>
        /// JoinConditions and JoinType describe how this table is joined, with JoinCondition
        /// entries matching on Alias rather than Name.
        /// </summary>
        public List<JoinCondition> JoinConditions { get; set; }
        public JoinType JoinType { get; set; }
    }
}
