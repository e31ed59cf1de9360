/*
 * Maps database exceptions from the PostgreSQL, MySQL and SQL Server client libraries to short
 * messages for end users. IsUserError first sets errorMessage to the exception's own message. It
 * returns true only when the exception type and its error code match one of the listed constraint
 * or permission cases, replacing the message. Any other exception returns false with the raw
 * message kept. EmbedController uses the result to choose warning or error logging.
 */
using Microsoft.Data.SqlClient;
using MySqlConnector;
using Npgsql;

namespace Zenrilin.Controllers
{
	public class ExceptionUtils
	{
		public static bool IsUserError(Exception ex, out string errorMessage) {
			errorMessage = ex.Message;

			if (ex is PostgresException pgEx)
			{
				string errorColumnName;
				switch (pgEx.SqlState)
				{
					case PostgresErrorCodes.InsufficientPrivilege: // insufficient_privilege (RLS)
						// A privilege error counts as a user error only when its text mentions
						// row-level security. Any other privilege error breaks out and returns
						// false.
						if (pgEx.MessageText.Contains("row-level security policy"))
						{
							errorMessage = "Permission denied: You can only modify records assigned to your email address.";
							return true;
						}
						break;

					case PostgresErrorCodes.NotNullViolation: // not_null_violation
						errorColumnName = pgEx.ColumnName;
						// Falls back to the word "field" when the server reports no column name.
						if (string.IsNullOrEmpty(errorColumnName)) errorColumnName = "field";
						errorMessage = $"Missing required information: {errorColumnName} cannot be empty.";
						return true;

					case PostgresErrorCodes.ForeignKeyViolation: // foreign_key_violation
						errorMessage = "Invalid foreign key: The id you specified does not exist.";
						// The server's detail text, when present, is appended after a newline.
						if (!string.IsNullOrEmpty(pgEx.Detail)) errorMessage += " \n" + pgEx.Detail;
						return true;

					case PostgresErrorCodes.UniqueViolation: // unique_violation
						errorMessage = $"Duplicate entry: A record with this key already exists.";
						return true;

					case PostgresErrorCodes.CheckViolation: // check_violation
						errorMessage = "Invalid data: A value violates database constraints.";
						return true;
				}
			}
			else if (ex is MySqlException mysqlEx)
			{
				switch (mysqlEx.Number)
				{
					case 1048: // ER_BAD_NULL_ERROR
						// Unlike the other cases, the driver's own message is kept and appended to
						// the friendly text.
						errorMessage = $"A required field was not filled in. " + mysqlEx.Message;
						return true;

					case 1062: // ER_DUP_ENTRY
						errorMessage = $"Duplicate entry: A record with this key already exists.";
						return true;

					case 1452: // ER_NO_REFERENCED_ROW_2
						errorMessage = "Invalid foreign key: The id you specified does not exist.";
						return true;
				}
			}
			else if (ex is SqlException sqlEx)
			{
				switch (sqlEx.Number)
				{
					case 515: // Cannot insert the value NULL into column '%.*ls', table '%.*ls'; column does not allow nulls. INSERT fails.
						errorMessage = $"A required field was not filled in.";
						return true;

					case 547: // The INSERT statement conflicted with the FOREIGN KEY constraint
						// SQL Server uses 547 for both foreign key and check constraint conflicts,
						// so the message text decides. For example, text containing "foreign key"
						// in any case gives the foreign-key message.
						if (sqlEx.Message != null && sqlEx.Message.Contains("FOREIGN KEY", StringComparison.OrdinalIgnoreCase))
						{
							errorMessage = "Invalid foreign key: The id you specified does not exist.";
						}
						else
						{
							errorMessage = "Invalid data: A value violates database constraints.";
						}
						return true;

					case 2627: // Violation of UNIQUE KEY constraint '%.*ls'. Cannot insert duplicate key in object '%.*ls'.
						errorMessage = $"Duplicate entry: A record with this key already exists.";
						return true;
				}
			}

			// Also reached by known exception types whose error code is not listed above.
			return false;
		}
	}
}
