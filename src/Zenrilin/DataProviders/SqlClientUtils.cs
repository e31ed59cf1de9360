using System.Data;
using Microsoft.Data.SqlClient;
using Zenrilin.Specification;

namespace Zenrilin.DataProviders
{
    public static class SqlClientUtils
    {
        /// <summary>
        /// Maps a specification type to its SqlClient type. Any value other than the six listed
        /// throws ApplicationException; nothing falls back to a default.
        /// </summary>
        public static SqlDbType GetSqlDbType(DataType dataType) {
            switch (dataType)
            {
                case DataType.Text:
                    return SqlDbType.NVarChar;

                // Edit-files handling of dates is wrong. It returns the value as a date, but it should be a datetime.
                case DataType.Date:
                    return SqlDbType.DateTime;

                case DataType.Real:
                    return SqlDbType.Float;

                case DataType.Integer:
                    return SqlDbType.Int;

                case DataType.Bool:
                    return SqlDbType.Bit;

                case DataType.Uuid:
                    return SqlDbType.UniqueIdentifier;

                default:
                    throw new System.ApplicationException("Invalid DataType.");
            }
        }

        /// <summary>
        /// No SqlDbType is given here, so SqlClient infers it from the runtime type of value.
        /// </summary>
        public static SqlParameter CreateParameter(string name, object value)
        {
            return new SqlParameter(name, value);
        }

        public static SqlParameter CreateTypedParameter(string name, DataType dataType)
        {
            // Note from IfxDataProvider which may apply here too:
            // Important - it's not a good idea to incorporate length or precision in the parameter definition - these can give rise to exceptions.
            // For example, SqlParameter( "x", SqlDbType.NVarChar, 1 ) is valid but SqlParameter( "x", SqlDbType.NVarChar, 10 ) throws value " 5 " could not
            // be converted etc.

            var p = new SqlParameter();
            // Only the name and type are set. Size, precision and value are left unset, as the
            // note above advises.
            p.ParameterName = name;
            p.SqlDbType = GetSqlDbType(dataType);
            return p;
        }

        public static string ParameterSql(string name)
        {
            return '@' + name;
        }
    }
}
