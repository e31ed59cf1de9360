using System;
using System.Collections.Generic;
using System.Reflection;

namespace Zenrilin.Specification
{
    /// <remarks>Instances are shared between ASP.NET and Dart; be sure to apply obfuscation that matches Dart properties after changing this.</remarks>
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class Query
    {
        public string Id { get; set; }
        public string QueryName { get; set; }

        /// <summary>
        /// Connection name; null means "use the project's default connection".
        /// </summary>
        public string ConnectionName { get; set; }

        /// <summary>
        /// Indicates whether the user is defining the query as a custom query (instead of using the query UI builder).
        /// </summary>
        public bool IsCustomQuery { get; set; }

        public QueryBuilderData QueryBuilderData { get; set; }

        /// <summary>
        /// If this is a SQL query, the user may optionally supply their original SQL code.
        /// </summary>
        public string Statement { get; set; }

        /// <summary>
        /// If this is a SQL query, the user may optionally supply their natural language processing to derive their SQL.
        /// </summary>
        public string NaturalLanguagePrompt { get; set; }

        /// <summary>
        /// Indicates whether the user has typed a command that consists only of the execution of a stored procedure.
        /// </summary>
        public bool IsStoredProcedure { set; get; }

        /// <summary>
        /// If the "IsStoredProcedure" flag is "true", that means that a stored procedure will be executed and it may have any number of output parameters.  If the user designates an output parameter as the return value of the stored procedure, the user must indicate their name here so that the code generation framework will know how to extract it and deserialize it from SQL into a .NET value.
        /// </summary>
        public string StoredProcedureOutParameterName { get; set; }

        public List<QueryParameter> Parameters { get; set; }
        /// <summary>
        /// Names must be unique ignoring case, since FindField and DeleteField only ever act on the
        /// first match.
        /// </summary>
        public List<Field> Fields { get; set; }

        /// <summary>
        /// Matches names case-insensitively and returns the first match, or null. A field with a
        /// null FieldName throws.
        /// </summary>
        public Field FindField(string fieldName)
        {
            if (Fields != null)
            {
                foreach (var field in Fields)
                {
                    if (field.FieldName.Equals(fieldName, StringComparison.OrdinalIgnoreCase))
                        return field;
                }
            }
            return null;
        }
        
        /// <summary>
        /// Removes only the first case-insensitive match and reports whether anything was removed.
        /// </summary>
        public bool DeleteField(string fieldName)
        {
            if (Fields != null)
            {
                for (var i = 0; i < Fields.Count; i++)
                {
                    if (Fields[i].FieldName.Equals(fieldName, StringComparison.OrdinalIgnoreCase))
                    {
                        Fields.RemoveAt(i);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Shallow copy: Parameters, Fields and QueryBuilderData are shared, so editing those lists
        /// changes both queries.
        /// </summary>
        public Query Clone()
        {
            return (Query)MemberwiseClone();
        }

        public override string ToString()
        {
            return QueryName;
        }
    }
}
