using System.Collections.Generic;
using System.Reflection;

namespace Zenrilin.DataProviders
{
    /// <summary>
    /// The value of a query parameter, or for a multi-valued parameter its list of values.
    /// </summary>
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class ParameterValue
    {
        public ParameterValue()
        {
        }

        public ParameterValue(string name, object value)
        {
            this.Name = name;
            this.Value = value;
        }

        public ParameterValue(string name, List<object> values)
        {
            this.Name = name;
            this.Values = values;
        }

        public string Name { get; set; }
        public object Value { get; set; }
        public List<object> Values { get; set; }

        public bool IsMultivalued => this.Values != null;
    }
}
