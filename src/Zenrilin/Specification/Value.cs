using System.Collections.Generic;
using Zenrilin.Attributes;
using Newtonsoft.Json;
using System.Reflection;

namespace Zenrilin.Specification
{
    /// <remarks>Instances are shared between ASP.NET and Dart; be sure to apply obfuscation that matches Dart properties after changing this.</remarks>
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class Value
    {
        /// <summary>
        /// Views point at this Id through ViewColumn.ValueId, so changing it breaks their column
        /// links.
        /// </summary>
        public string Id { get; set; }
        /// <summary>
        /// Form.Fixup uses this as a dictionary key, so within one form it must be non-null and
        /// unique.
        /// </summary>
        public string ValueField { get; set; }
        
        /// <summary>
        /// If this property refers to a dropdown box or radio buttons field, then this setting allows the end
        /// user to choose a record foreign key value by specifying the value of a field in the query that is not
        /// otherwise rendered to the form.  For example, a drop-down field might show the Employees.Name
        /// field and put an Employees.ID value into the record, while the LabelField is set to Employees.Email.
        /// </summary>
        public string LabelField { get; set; }
        public ValueType DataType { get; set; }
        public InputType InputType { get; set; }
        public string FormatCode { get; set; }
        public SummaryFunction SummaryFunction { get; set; }
        public Alignment Alignment { get; set; }
        public bool IsCategorical { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public bool Hidden { get; set; }
        public bool MakeReadOnly { get; set; }
        public SpecialDefaultValue SpecialDefaultValue { get; set; }
        public string DefaultValue { get; set; }
        /// <summary>
        /// Its query name is rewritten by Form and Sheet RenameQueryReferences.
        /// </summary>
        public AvailableValues AvailableValues { get; set; }

        /// <summary>
        /// Optional query name.  If the query's first field is a checkbox field, then an "Add" button appears that the
        /// users can use to search for other records having this value and do a bulk update.
        /// </summary>
        public string RecordPickerQuery { get; set; }

        public List<Validation> Validations { get; set; }
        public List<ColorMapping> ColorMappings { get; set; }
    }
}
