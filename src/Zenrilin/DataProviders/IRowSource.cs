using System;
using System.Linq;
using System.Threading.Tasks;

namespace Zenrilin.DataProviders
{
    /// <summary>
    /// An abstraction for reading records from a database as a collection of values.
    /// </summary>
    public interface IRowSource : IDisposable
    {
        /// <summary>
        /// Must be called before GetOrdinal or ReadAsync are used.
        /// </summary>
        void Init();

        /// <summary>
        /// Gets the ordinal for the named field.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <returns>The field's ordinal.</returns>
        int GetOrdinal(string fieldName);

        /// <summary>
        /// Returns whether the field contains a null value.
        /// </summary>
        /// <param name="fieldIndex">The ordinal of the field.</param>
        /// <returns>Whether the field contains a null value.</returns>
        bool IsDBNull(int fieldIndex);

        /// <summary>
        /// Gets the value of the field as a boxed object.
        /// </summary>
        /// <param name="fieldIndex">The ordinal of the field.</param>
        /// <returns>The boxed object.</returns>
        object GetValue(int fieldIndex);

        /// <summary>
        /// Gets the .NET value Type of the field.
        /// </summary>
        /// <param name="fieldIndex">The ordinal of the field.</param>
        /// <returns>The value type.</returns>
        Type GetFieldType(int fieldIndex);

        /// <summary>
        /// Maps a field name to the spelling used by the source, for lookups that ignore case.
        /// </summary>
        string GetCaseSensitiveName(string fieldName);

        /// <summary>
        /// Gets the next row of the query or statement.
        /// </summary>
        /// <returns>Whether there are more records available.</returns>
        Task<bool> ReadAsync();
    }
}
