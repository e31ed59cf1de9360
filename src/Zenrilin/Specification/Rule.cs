using System.Collections.Generic;
using Newtonsoft.Json;

namespace Zenrilin.Specification
{
    /// <remarks>Instances are shared between ASP.NET and Dart; be sure to apply obfuscation that matches Dart properties after changing this.</remarks>
    public class Rule
    {
        public string Id { get; set; }

        /// <summary>
        /// Optional name of the rule, useful for developers.
        /// </summary>
        public string Name { get; set; }
        public CompoundCriterion Condition { get; set; }
        public List<Action> Actions { get; set; }

        /// <summary>
        /// Supports GridEase 2022.2 SaaS and later.  If the "Condition" is considered false, then this series of actions
        /// is executed instead.
        /// </summary>
        public List<Action> OppositeActions { get; set; }
    }
}
