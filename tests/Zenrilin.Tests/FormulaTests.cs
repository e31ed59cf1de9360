/*
 * Tests the formula language on two levels. Through the HTTP API, it checks formulas against a
 * query's fields, keeps calculated fields on a query, and builds SQL from a visual design that
 * must then run on MySQL and PostgreSQL. In process, it checks operator precedence, result types,
 * error positions and the dependency sort through the parser and graph classes directly. The API
 * tests use apps and tables made by other test classes' helpers, and each call's result is
 * unwrapped by Read.
 */
using System.Net;
using FormulaParser;
using Newtonsoft.Json.Linq;
using Npgsql;
using Zenrilin.Models;
using static Zenrilin.Tests.Api;

namespace Zenrilin.Tests;

/// <summary>
/// Formula checks, calculated fields and the query builder, and the rules the formula language rests on.
/// </summary>
public class FormulaTests(ZenrilinFactory factory) : IClassFixture<ZenrilinFactory>
{
    [Fact]
    public async Task FormulasAreCheckedAgainstTheQueryAndCalculatedFieldsKeptOnIt()
    {
        // Gives a signed-in owner an app with a table; its columns include price, name and added.
        var (owner, appId, table) = await ArtifactTests.AppWithTable(factory);
        string api = $"/api/Apps/{appId}";
        await Read(await owner.PostAsync($"{api}/Queries/CreateSimpleQuery?queryName=Items&connectionName=Pg&schema=public&table={table}", null));

        // CheckFormula answers with the formula's result type as a string, here Real for price
        // times two.
        Assert.Equal("Real", (string?)await Read(await owner.PostAsync($"{api}/FormulaBuilder/CheckFormula?queryName=Items", Json("\"price * 2\""))));
        Assert.Equal("Text", (string?)await Read(await owner.PostAsync($"{api}/FormulaBuilder/CheckFormula?queryName=Items", Json("\"IF(price > 5, name & \\\" dear\\\", \\\"cheap\\\")\""))));
        Assert.NotNull((string?)await Read(await owner.PostAsync($"{api}/FormulaBuilder/CheckFormula?queryName=Items", Json("\"YEAR(added) * 100 + MONTH(added)\""))));
        // A syntax error comes back as JSON rather than through Read, because the body carries the
        // error position.
        var syntax = JObject.Parse(await (await owner.PostAsync($"{api}/FormulaBuilder/CheckFormula?queryName=Items", Json("\"price *\""))).Content.ReadAsStringAsync());
        // "price *" is 7 characters long, so the parser fails at index 7, the end of the input
        // where an operand is missing.
        Assert.Equal(7, (int)syntax["sourceIndex"]!);
        // An unknown field name gives 400, and the resolver's "Field ... not found" message
        // appears in the body.
        var unknown = await owner.PostAsync($"{api}/FormulaBuilder/CheckFormula?queryName=Items", Json("\"cost + 1\""));
        Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
        Assert.Contains("Field cost not found", await unknown.Content.ReadAsStringAsync());

        await Read(await owner.PostAsync($"{api}/Query/AddCalculatedField?queryName=Items&fieldName=double_price", Json("\"price * 2\"")));
        // A formula with a syntax error is refused as a calculated field.
        Assert.Equal(HttpStatusCode.BadRequest, (await owner.PostAsync($"{api}/Query/AddCalculatedField?queryName=Items&fieldName=bad", Json("\"price +\""))).StatusCode);
        // A field name that starts with a digit is refused even though its formula is valid.
        Assert.Equal(HttpStatusCode.BadRequest, (await owner.PostAsync($"{api}/Query/AddCalculatedField?queryName=Items&fieldName=1st", Json("\"1\""))).StatusCode);
        // Renaming and changing the formula happen in one call, and the stored data type becomes
        // Text from UPPER.
        await Read(await owner.PostAsync($"{api}/Query/UpdateCalculatedField?queryName=Items&oldFieldName=double_price&newFieldName=label", Json("\"UPPER(name)\"")));
        var field = (await Read(await owner.GetAsync($"{api}/Queries/GetQuery?name=Items")))["fields"]!.Single(f => (string)f["fieldName"]! == "label");
        Assert.Equal(("UPPER(name)", "Text"), ((string?)field["formula"], (string?)field["dataType"]));
        await Read(await owner.DeleteAsync($"{api}/Query/DeleteCalculatedField?queryName=Items&fieldName=label"));
        // Once the calculated field is deleted, only the table's own columns remain on the query.
        Assert.Equal(4, (await Read(await owner.GetAsync($"{api}/Queries/GetQuery?name=Items")))["fields"]!.Count());
    }

    [Theory]
    [InlineData("MYSQL")]
    [InlineData("POSTGRES")]
    public async Task TheBuilderJoinsTablesAndFiltersAndTheSqlRuns(string engine)
    {
        var (owner, appId) = await factory.CreateApp();
        // Makes a fresh database for the engine, plus a connection named Db that points at it.
        var (connection, schema) = await SchemaTests.NewDatabase(engine);
        await Read(await owner.PostAsync($"/api/Apps/{appId}/Connections/PostConnection", Json(connection)));
        string api = $"/api/Apps/{appId}";
        await Read(await owner.PostAsync($"{api}/Schema/CreateTable?connectionName=Db&tableName=category", Json("""[{"name":"id","dataType":"Integer","isPrimaryKey":true},{"name":"title","dataType":"Text","maxLength":20}]""")));
        await Read(await owner.PostAsync($"{api}/Schema/CreateTable?connectionName=Db&tableName=product", Json("""[{"name":"id","dataType":"Integer","isPrimaryKey":true},{"name":"name","dataType":"Text","maxLength":20},{"name":"price","dataType":"Integer"},{"name":"category_id","dataType":"Integer"}]""")));

        // Price is not selected but is still filtered on by its alias. The "e's" value contains a
        // quote, so the built SQL must escape it.
        string design = $$$"""
            {"tables":[
              {"alias":"p","schema":"{{{schema}}}","name":"product","fields":[{"name":"name","alias":"product","dataType":"Text","select":true},{"name":"price","alias":"price","dataType":"Integer","select":false}]},
              {"alias":"c","schema":"{{{schema}}}","name":"category","joinType":"Inner","joinConditions":[{"alias":"c","column":"id","foreignAlias":"p","foreignColumn":"category_id","operator":"="}],
               "fields":[{"name":"title","alias":"category","dataType":"Text","select":true}]}],
             "compoundCriterion":{"type":"All","childCriteria":[
               {"fieldAlias":"price","operator":"GreaterThan","values":[{"$type":"CriterionObjectValue, Zenrilin","value":2}]},
               {"fieldAlias":"category","operator":"Contains","values":[{"$type":"CriterionObjectValue, Zenrilin","value":"e's"}]}]}}
            """;
        // BuildQuery only returns the SQL text; the test runs that text itself below.
        string sql = (string)(await Read(await owner.PostAsync($"{api}/QueryBuilder/BuildQuery?connectionName=Db", Json(design))))!;

        // Only Desk has a price above 2 and a category containing "e's": Pen costs 1, and Sofa is
        // in Home.
        var insert = "insert into category values (1, 'Office''s'), (2, 'Home'); insert into product values (1, 'Pen', 1, 1), (2, 'Desk', 90, 1), (3, 'Sofa', 500, 2)";
        var rows = new List<string>();
        if (engine == "MYSQL")
        {
            await using var db = new MySqlConnector.MySqlConnection($"Server=127.0.0.1;Database={schema};User ID={ConnectionTests.DbUser};Password={ConnectionTests.DbPassword}");
            await db.OpenAsync();
            await new MySqlConnector.MySqlCommand(insert, db).ExecuteNonQueryAsync();
            await using var reader = await new MySqlConnector.MySqlCommand(sql, db).ExecuteReaderAsync();
            while (await reader.ReadAsync()) rows.Add($"{reader.GetString(0)}/{reader.GetString(1)}");
        }
        else
        {
            // The PostgreSQL database name is the part of the connection string after "Database=".
            var database = (string)JObject.FromObject(connection)["connectionString"]!.ToString().Split("Database=")[1];
            await using var db = new NpgsqlConnection($"Host=127.0.0.1;Database={database};Username={ConnectionTests.DbUser};Password={ConnectionTests.DbPassword}");
            await db.OpenAsync();
            await new NpgsqlCommand(insert, db).ExecuteNonQueryAsync();
            await using var reader = await new NpgsqlCommand(sql, db).ExecuteReaderAsync();
            while (await reader.ReadAsync()) rows.Add($"{reader.GetString(0)}/{reader.GetString(1)}");
        }
        // The selected columns come back in design order, product then category.
        Assert.Equal(["Desk/Office's"], rows);

        // @low appears twice but is reported once, and names keep the order of their first
        // appearance.
        var parameters = await Read(await owner.PostAsync($"{api}/QueryBuilder/DetectQueryParameters?connectionName=Db", Json("\"select * from product where price > @low and name = @name or price < @low\"")));
        Assert.Equal(["low", "name"], parameters.Select(p => (string)p!));
    }

    [Theory]
    [InlineData("1 + 2 * 3", 7)]
    [InlineData("(1 + 2) * 3", 9)]
    [InlineData("10 - 4 - 3", 3)]
    [InlineData("-2 * 3 + 10 \\ 3 + 7 % 4", 0)]
    [InlineData("1 + 2 = 3 && !(2 > 3) || FALSE", true)]
    [InlineData("\"a\" & 1 + 2", "a3")]
    [InlineData("IF(2 >= 2, \"yes\", \"no\")", "yes")]
    public void OperatorsBindByPrecedence(string formula, object expected)
    {
        // NoFields makes any identifier fail, so only literals take part. For example, "-2 * 3 +
        // 10 \ 3 + 7 % 4" is -6 + 3 + 3 = 0 with integer division, and + binds tighter than &, so
        // "a" & 3 gives "a3".
        Assert.Equal(expected, Parser.Parse(formula).Execute(new NoFields()));
    }

    [Fact]
    public void FunctionArgumentsTypesAndErrorPositionsAreChecked()
    {
        var resolver = new NoFields();
        // Dividing two integer literals gives a double type.
        Assert.Equal(typeof(double), Parser.Parse("1 / 2").GetResultType(resolver));
        // When the IF branches differ in type, the result type is object.
        Assert.Equal(typeof(object), Parser.Parse("IF(TRUE, 1, \"x\")").GetResultType(resolver));
        // A DATEADD call with "W" parses but fails Validate.
        Assert.Throws<ParserException>(() => Parser.Parse("DATEADD(NOW(), 1, \"W\")").Validate(resolver));
        // && applied to an integer is a type mismatch.
        Assert.Equal("type mismatch", Assert.Throws<ParserException>(() => Parser.Parse("1 && TRUE").Validate(resolver)).Message);
        // SourceIndex is the zero-based position of the offending token, here the ")" at 4.
        Assert.Equal(4, Assert.Throws<ParserException>(() => Parser.Parse("1 + )")).SourceIndex);
        // Comparisons do not chain, so the error is at the second "<", which is index 6.
        Assert.Equal(6, Assert.Throws<ParserException>(() => Parser.Parse("1 < 2 < 3")).SourceIndex);
        Assert.Contains("Unknown function", Assert.Throws<ParserException>(() => Parser.Parse("NOSUCH(1)").Validate(resolver)).Message);
    }

    [Fact]
    public void ADependencyCycleIsFoundAndTheOrderPutsSuppliersFirst()
    {
        var graph = new Graph(true);
        graph.addEdge("Orders", "Customers", "");
        graph.addEdge("Customers", "Regions", "");
        // Each edge's target comes before its source, so Regions comes first and Orders last.
        Assert.Equal(["Regions", "Customers", "Orders"], GraphUtils.toposort(graph));
        // This edge closes Orders, Customers, Regions into a loop, so no order exists.
        graph.addEdge("Regions", "Orders", "");
        Assert.Throws<CycleException>(() => GraphUtils.toposort(graph));
    }

    /// <summary>
    /// Throws for every identifier, which keeps the in-process tests limited to formulas made only
    /// of literals and functions.
    /// </summary>
    private class NoFields : Zenrilin.Models.Formula.Resolver
    {
        public override string GetCaseSensitiveName(string identifier) => throw new ParserException($"Field {identifier} not found");
        public override Type GetIdentifierType(string identifier) => throw new ParserException($"Field {identifier} not found");
        public override object GetIdentifierValue(string identifier) => throw new ParserException($"Field {identifier} not found");
    }
}
