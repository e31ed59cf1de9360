/*
 * Identifies the demo connection: names match Demo ignoring surrounding whitespace and case, and a
 * null name never matches.
 */
namespace Zenrilin.Models;

public static class DemoUtils
{
    public const string DemoConnectionName = "Demo";
    public const string NoNewTablesErrorMessage = "New tables can't be created in the demo database. Add a new connection to create tables.";

    public static bool IsDemoConnectionName(string dbName)
    {
        return string.Equals(dbName?.Trim(), DemoConnectionName, StringComparison.OrdinalIgnoreCase);
    }
}
