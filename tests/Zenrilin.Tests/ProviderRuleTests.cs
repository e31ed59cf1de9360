/*
 * Tests each SQL engine's own rules without a database: parameter tokens, the read-only check, and
 * identifier escaping. Tokenizers feeds the same SQL shapes to six tokenizers, with the parameter
 * prefix each engine uses.
 */
using Zenrilin.DataProviders;

namespace Zenrilin.Tests;

/// <summary>
/// The providers' own rules: parameter tokens and read-only checks per tokenizer, identifier escaping.
/// </summary>
public class ProviderRuleTests
{
    /// <summary>
    /// Each row is a parameter prefix, the tokenizer's token function, and a wrapper that returns
    /// IsReadOnlySelect's result with its reason. Oracle is the only one with ":".
    /// </summary>
    public static TheoryData<string, Func<string, List<ParameterToken>>, Func<string, (bool, string?)>> Tokenizers => new()
    {
        { "@", MySql_SqlTokenizer.GetParameterTokens, sql => (MySql_SqlTokenizer.IsReadOnlySelect(sql, out var r), r) },
        { "@", Postgres_SqlTokenizer.GetParameterTokens, sql => (Postgres_SqlTokenizer.IsReadOnlySelect(sql, out var r), r) },
        { "@", SqlServer_SqlTokenizer.GetParameterTokens, sql => (SqlServer_SqlTokenizer.IsReadOnlySelect(sql, out var r), r) },
        { "@", Sqlite_SqlTokenizer.GetParameterTokens, sql => (Sqlite_SqlTokenizer.IsReadOnlySelect(sql, out var r), r) },
        { ":", Oracle_SqlTokenizer.GetParameterTokens, sql => (Oracle_SqlTokenizer.IsReadOnlySelect(sql, out var r), r) },
        { "@", ClickHouse_SqlTokenizer.GetParameterTokens, sql => (ClickHouse_SqlTokenizer.IsReadOnlySelect(sql, out var r), r) },
    };

    [Theory]
    [MemberData(nameof(Tokenizers))]
    public void ParametersOutsideStringsAndCommentsAreFound(string prefix, Func<string, List<ParameterToken>> tokens, Func<string, (bool, string?)> _)
    {
        // The prefixed names inside the quoted string and after "--" must not be counted.
        string sql = $"select * from t where a = {prefix}first and b = '{prefix}quoted' -- {prefix}commented\n and c = {prefix}second";
        Assert.Equal(["first", "second"], tokens(sql).Select(t => t.ParameterName));
    }

    [Theory]
    [MemberData(nameof(Tokenizers))]
    public void OnlyASingleSelectIsReadOnly(string prefix, Func<string, List<ParameterToken>> _, Func<string, (bool, string?)> readOnly)
    {
        // A single trailing semicolon still counts as one statement, and a WITH query counts as a
        // select.
        Assert.True(readOnly($"select name from t where id = {prefix}id;").Item1);
        Assert.True(readOnly("with x as (select 1 as a) select a from x").Item1);
        Assert.False(readOnly("delete from t").Item1);
        // Anything after a semicolon makes a second statement, and the reason names it.
        var (ok, reason) = readOnly("select 1; drop table t");
        Assert.False(ok);
        Assert.Contains("Multiple statements", reason);
    }

    [Fact]
    public void ANestedCommentEndsWhereTheServerEndsIt()
    {
        // SQL Server, PostgreSQL and ClickHouse nest block comments: the quote is inside the comment, the DROP is not.
        const string sql = "select 1 /* /* */ ' */; drop table t; -- '";
        Assert.False(SqlServer_SqlTokenizer.IsReadOnlySelect(sql, out _));
        Assert.False(Postgres_SqlTokenizer.IsReadOnlySelect(sql, out _));
        Assert.False(ClickHouse_SqlTokenizer.IsReadOnlySelect(sql, out _));
    }

    [Fact]
    public void IdentifiersAreEscapedPerEngine()
    {
        // Each engine wraps the name in its own quotes and doubles any closing quote character
        // inside it.
        Assert.Equal("`we``ird`", new MySqlProvider().EscapeIdentifier("we`ird"));
        Assert.Equal("\"we\"\"ird\"", new PostgresProvider().EscapeIdentifier("we\"ird"));
        Assert.Equal("[we]]ird]", new SqlServerProvider().EscapeIdentifier("we]ird"));
        Assert.Equal("\"we\"\"ird\"", new OracleProvider().EscapeIdentifier("we\"ird"));
    }
}
