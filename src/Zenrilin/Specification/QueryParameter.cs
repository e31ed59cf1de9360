using System.Reflection;

namespace Zenrilin.Specification
{
    /// <remarks>Instances are shared between ASP.NET and Dart; be sure to apply obfuscation that matches Dart properties after changing this.</remarks>
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class QueryParameter
    {
        public string Name { get; set; }
        public DataType DataType { get; set; }
        public string Prompt { get; set; }
        public Values DefaultValues { get; set; }
        public bool Multivalued { get; set; }
        public AvailableValues AvailableValues { get; set; }
        public string PromptWidth { get; set; }

        public QueryParameter()
        {
        }

        /// <summary>
        /// Falls back to 25 when PromptWidth is empty or not an integer; for example "40" gives 40
        /// and "40px" gives 25.
        /// </summary>
        public int GetPromptWidth()
        {
            if (string.IsNullOrEmpty(PromptWidth))
                return 25;
            if (int.TryParse(PromptWidth, out var width))
                return width;
            
            return 25;
        } 

        public override string ToString()
        {
            return Name;
        }
    }
}
