using System.Collections.Generic;

namespace Zenrilin.Specification
{
    /// <summary>
    /// Data structure to store all columns ever defined in the referenced sheet/report, including both visible and hidden ones.
    /// </summary>
    public class ViewColumn
    {
        /// <remarks>
        /// This can refer to either a Specification.Value.Id property, or a SpecialValueId.
        /// </remarks>
        public string ValueId { get; set; }
        /// <summary>
        /// Width is in whatever unit the client uses; migrated defaults are 100.
        /// </summary>
        public bool Hidden { get; set; }
        public int Width { get; set; }
        public List<ConditionalFormat> ConditionalFormats { get; set; }
    }
}
