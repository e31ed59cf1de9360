namespace Zenrilin.DataProviders
{
    /// <summary>
    /// Represents a SQL query parameter.
    /// For example
    /// <c>
    /// SELECT * FROM Customer
    /// WHERE FirstName = @firstName
    /// </c>
    /// Here, @firstName is a query parameter named "firstName". Its index is 23 (within the query text).
    /// </summary>
    public class ParameterToken
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="parameterName">The query parameter name (e.g. "firstName")</param>
        /// <param name="index">The index of the token within the query text</param>
        public ParameterToken(string parameterName, int index)
        {
            // Both values are stored as given. Nothing checks that the index lies inside the query
            // or that the name is non-empty.
            this.ParameterName = parameterName;
            this.Index = index;
        }

        /// <summary>
        /// Gets the query parameter name (e.g. "firstName")
        /// </summary>
        public string ParameterName { get; set; }

        /// <summary>
        /// Gets the index of the token within the query text
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// Returns a string representing the query parameter token, in the format "ParameterName, Index"
        /// </summary>
        /// <returns>A string representing this token</returns>
        public override string ToString()
        {
            // For example, name "firstName" and index 7 give "firstName, 7". Whether the name
            // carries the '@' depends on the code that created the token.
            return this.ParameterName + ", " + this.Index.ToString();
        }
    }
}
