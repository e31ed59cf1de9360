using System;

namespace Zenrilin.DataProviders
{
    /// <summary>
    /// Defines the exception thrown when a security violation (like sql injection) occurs.
    /// </summary>
    public class SecurityException : ApplicationException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SecurityException"/> class.
        /// </summary>
        /// <param name="message">The error message.</param>
        public SecurityException(string message)
            : base(message)
        {
        }
    }
}
