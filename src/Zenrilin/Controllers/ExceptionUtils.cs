/*
 * Turns database driver exceptions from Postgres, MySQL and SQL Server into short messages that
 * can be shown to users, and reports whether an error counts as a user error. errorMessage is
 * always set, and it falls back to the exception's own message, so callers can return it even when
 * the result is false.
 */
using MySqlConnector;
using Npgsql;
using Microsoft.Data.SqlClient;

namespace Zenrilin.Controllers;

public class ExceptionUtils
{
    public static bool IsUserError(Exception ex, out string errorMessage)
    {
        errorMessage = ex.Message;

        // PostgresException derives from NpgsqlException, so it has to be tested first. Otherwise
        // every server error would take the generic connector branch below.
        if (ex is PostgresException pgEx)
        {
            // Access control violations
            switch (pgEx.SqlState)
            {
                case PostgresErrorCodes.InsufficientPrivilege:
                    // Insufficient-privilege errors count as user errors only when they come from
                    // a row-level security policy; any other such error falls to return false.
                    if (pgEx.MessageText.Contains("row-level security policy"))
                    {
                        errorMessage = "Permission denied: You can only modify records assigned to your email address.";
                        return true;
                    }
                    break;
                case PostgresErrorCodes.NotNullViolation:
                    // For example, ColumnName "email" gives "Missing required information: email
                    // cannot be empty.", and an empty column name gives "field".
                    string fieldName = String.IsNullOrEmpty(pgEx.ColumnName) ? "field" : pgEx.ColumnName;
                    errorMessage = $"Missing required information: {fieldName} cannot be empty.";
                    return true;
                case PostgresErrorCodes.ForeignKeyViolation:
                    errorMessage = $"Invalid foreign key: The id you specified does not exist.";
                    // The server's detail text, when present, is appended after a space and a
                    // newline.
                    if (!String.IsNullOrEmpty(pgEx.Detail))
                    {
                        errorMessage += " \n" + pgEx.Detail;
                    }
                    return true;
                case PostgresErrorCodes.UniqueViolation:
                    errorMessage = $"Duplicate entry: A record with this key already exists.";
                    return true;
                case PostgresErrorCodes.CheckViolation:
                    errorMessage = $"Invalid data: A value violates database constraints.";
                    return true;
            }
            // Any other SQLSTATE returns false with the original message and never reaches the
            // NpgsqlException branch.
            return false;
        }
        if (ex is NpgsqlException sqlEx)
        {
            // Every other Npgsql exception counts as a user error, with its message prefixed.
            errorMessage = $"Postgres connector: " + sqlEx.Message;
            return true;
        }
        else if (ex is MySqlException mySqlEx)
        {
            // https://mariadb.com/docs/server/reference/error-codes/mariadb-error-codes-1000-to-1999-client-errors#er_bad_null_error
            switch (mySqlEx.Number)
            {
                case 1048/*ER_BAD_NULL_ERROR*/:
                    // Only this case keeps the driver's message, appended after the friendly text.
                    errorMessage = "A required field was not filled in. " + mySqlEx.Message;
                    return true;
                case 1062/*ER_DUP_ENTRY*/:
                    errorMessage = $"Duplicate entry: A record with this key already exists.";
                    return true;
                case 1452/*ER_NO_REFERENCED_ROW_2*/:
                    errorMessage = $"Invalid foreign key: The id you specified does not exist.";
                    return true;
            }
        }
        else if (ex is SqlException msEx)
        {
            // SQL Server error 547 covers both foreign-key and check conflicts, so the message
            // text is searched case-insensitively for "FOREIGN KEY" to tell them apart.
            switch (msEx.Number)
            {
                case 515/*SqlClient.SqlErrorCode.CannotInsertNull, SqlClient.SqlErrorCode.CannotUpdateNull*/:
                    errorMessage = "A required field was not filled in.";
                    return true;
                case 547/*SqlClient.SqlErrorCode.ForeignKeyConstraintCheckConflicted*/:
                    if (msEx.Message != null && msEx.Message.Contains("FOREIGN KEY", StringComparison.OrdinalIgnoreCase))
                    {
                        errorMessage = "Invalid foreign key: The id you specified does not exist.";
                    }
                    else
                    {
                        errorMessage = "Invalid data: A value violates database constraints.";
                    }
                    return true;
                case 2627/*SqlClient.SqlErrorCode.PrimaryKeyViolation, SqlClient.SqlErrorCode.UniqueKeyViolation*/:
                    errorMessage = "Duplicate entry: A record with this key already exists.";
                    return true;
            }
        }
        return false;
    }
}
