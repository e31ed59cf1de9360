using System;
using System.Reflection;
using Newtonsoft.Json;

namespace Zenrilin.Specification
{
    /// <remarks>Instances are shared between ASP.NET and Dart; be sure to apply obfuscation that matches Dart properties after changing this.</remarks>
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class Validation
    {
        public ValidationType ValidationType { get; set; }
        /// <summary>
        /// Only the bounds matching ValidationType apply; the others stay at their defaults.
        /// </summary>
        public long Min { get; set; }
        public long Max { get; set; }
        public int MinAge { get; set; }
        public int MaxAge { get; set; }
        public DateTime MinDate { get; set; }
        public DateTime MaxDate { get; set; }
        public int MinLen { get; set; }
        public int MaxLen { get; set; }
        public string WhiteListChars { get; set; }
        public string BlackListChars { get; set; }
        
        public string Regex { get; set; }
        public string ValidationMessage { get; set; }
    }
}
