using System;

namespace Zenrilin.Specification
{
    /// <remarks>Instances are shared between ASP.NET and Dart; be sure to apply obfuscation that matches Dart properties after changing this.</remarks>
    public class SpecificationException : ApplicationException
    {
        /// <summary>
        /// Same as ApplicationException, but lets callers catch specification errors separately.
        /// </summary>
        public SpecificationException(string message) : base(message)
        {
        }
    }
}
