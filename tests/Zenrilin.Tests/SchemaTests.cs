/*
 * Exercises the program's schema editing and data file import endpoints over HTTP, once against
 * MariaDB and once against PostgreSQL. Each test gets an app owned by a new user from the shared
 * factory, creates an empty database directly through the engine's driver with NewDatabase, and
 * registers it with the app as connection "Db". Only after that do later calls name
 * connectionName=Db. Responses go through the statically imported Read helper and are indexed as
 * JSON tokens.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using MySqlConnector;
using Newtonsoft.Json.Linq;
using Npgsql;

using static Zenrilin.Tests.Api;

namespace Zenrilin.Tests;

/// <summary>
/// Schema editing and data file import, on a fresh MariaDB and PostgreSQL database.
/// </summary>
public class SchemaTests(ZenrilinFactory factory) : IClassFixture<ZenrilinFactory>
{
    /// <summary>A new empty database on the engine; answers the connection and the schema its tables go in.</summary>
    public static async Task<(object Connection, string Schema)> NewDatabase(string engine)
    {
        // The name is "zt" plus the first 10 hex digits of a new GUID, for example "zt3f2a9c1b7d".
        // It starts with a letter and holds only lowercase letters and digits, so it can sit
        // unquoted in the create database statement, and each call gets its own database.
        string name = "zt" + Guid.NewGuid().ToString("N")[..10];
        // Any engine value other than "MYSQL" takes the PostgreSQL path below.
        if (engine == "MYSQL")
        {
            // The connection string names no database, because the one being made does not exist
            // yet.
            await using var db = new MySqlConnection($"Server=127.0.0.1;User ID={ConnectionTests.DbUser};Password={ConnectionTests.DbPassword}");
            await db.OpenAsync();
            await new MySqlCommand($"create database {name}", db).ExecuteNonQueryAsync();
            // On MariaDB a database is itself the schema, so its name is returned as the schema
            // that new tables go in.
            return (ConnectionTests.MariaDb("Db", name), name);
        }
        // PostgreSQL connects through the postgres database to create the new one. The block
        // closes that connection before returning; tables in the new database land in "public".
        await using (var db = new NpgsqlConnection($"Host=127.0.0.1;Database=postgres;Username={ConnectionTests.DbUser};Password={ConnectionTests.DbPassword}"))
        {
            await db.OpenAsync();
            await new NpgsqlCommand($"create database {name}", db).ExecuteNonQueryAsync();
        }
        return (ConnectionTests.Postgres("Db", name), "public");
    }

    [Theory]
    [InlineData("MYSQL")]
    [InlineData("POSTGRES")]
    public async Task TablesAreCreatedCopiedAlteredRelatedAndDropped(string engine)
    {
        var (owner, appId) = await factory.CreateApp();
        var (connection, schema) = await NewDatabase(engine);
        // The connection must be posted first, under the name "Db" given to the MariaDb and
        // Postgres helpers, or every later call naming Db has nothing to use.
        await Read(await owner.PostAsync($"/api/Apps/{appId}/Connections/PostConnection", Json(connection)));
        string api = $"/api/Apps/{appId}/Schema";
        // Three columns are defined: id is an identity primary key, name is text capped at 40, and
        // price is a real with precision 10 and scale 2.
        string columns = """[{"name":"id","dataType":"Integer","isPrimaryKey":true,"isIdentity":true},{"name":"name","dataType":"Text","maxLength":40,"isNullable":false},{"name":"price","dataType":"Real","precision":10,"scale":2,"isNullable":true}]""";
        await Read(await owner.PostAsync($"{api}/CreateTable?connectionName=Db&tableName=product", Json(columns)));
        await Read(await owner.PostAsync($"{api}/CreateTable?connectionName=Db&tableName=category", Json("""[{"name":"id","dataType":"Integer","isPrimaryKey":true},{"name":"title","dataType":"Text","maxLength":20}]""")));
        // GetTables can list tables from other schemas, so the result is filtered to this schema
        // and sorted before it is compared.
        Assert.Equal(["category", "product"], (await Read(await owner.GetAsync($"{api}/GetTables?connectionName=Db"))).Where(t => (string)t["schema"]! == schema).Select(t => (string)t["objectName"]!).Order());

        await Read(await owner.PostAsync($"{api}/AddColumn?connectionName=Db&schemaName={schema}&tableName=product", Json("""{"name":"categoryId","dataType":"Integer","isNullable":true}""")));
        // Resizing is sent as a DELETE and widens name from 40 to 80.
        await Read(await owner.DeleteAsync($"{api}/ResizeColumn?connectionName=Db&schemaName={schema}&tableName=product&columnName=name&newLength=80"));
        var product = await Read(await owner.PostAsync($"{api}/GetTableColumns?connectionName=Db", Json($$"""{"schema":"{{schema}}","objectName":"product"}""")));
        // The added column comes back last, after the three created ones.
        Assert.Equal(["id", "name", "price", "categoryId"], product["columns"]!.Select(c => (string)c["name"]!));
        Assert.True((bool)product["columns"]![0]!["isPrimaryKey"]!);
        // The DateTimeTZ and Uuid round-trip is checked on PostgreSQL only.
        if (engine == "POSTGRES")
        {
            await Read(await owner.PostAsync($"{api}/AddColumn?connectionName=Db&schemaName={schema}&tableName=category", Json("""{"name":"seen","dataType":"DateTimeTZ","isNullable":true}""")));
            await Read(await owner.PostAsync($"{api}/AddColumn?connectionName=Db&schemaName={schema}&tableName=category", Json("""{"name":"ref","dataType":"Uuid","isNullable":true}""")));
            var category = await Read(await owner.PostAsync($"{api}/GetTableColumns?connectionName=Db", Json($$"""{"schema":"{{schema}}","objectName":"category"}""")));
            Assert.Equal(["Integer", "Text", "DateTimeTZ", "Uuid"], category["columns"]!.Select(c => (string)c["dataType"]!));
        }

        // The foreign key links product.categoryId to category.id, and the request carries no
        // body.
        await Read(await owner.PostAsync($"{api}/AddRelationship?connectionName=Db&schema={schema}&table=product&column=categoryId&foreignSchema={schema}&foreignTable=category&foreignColumn=id", null));
        // Exactly one key must exist in this schema. Its constraintName is then used to drop it.
        var foreignKey = Assert.Single(await Read(await owner.GetAsync($"{api}/GetForeignKeys?connectionName=Db")), k => (string)k["schema"]! == schema);
        Assert.Equal("category", (string?)foreignKey["foreignTable"]);
        await Read(await owner.DeleteAsync($"{api}/DropForeignKeyConstraint?connectionName=Db&schemaName={schema}&tableName=product&constraintName={foreignKey["constraintName"]}"));
        Assert.DoesNotContain(await Read(await owner.GetAsync($"{api}/GetForeignKeys?connectionName=Db")), k => (string)k["schema"]! == schema);

        // The column is dropped only after the constraint on it is gone.
        await Read(await owner.DeleteAsync($"{api}/DropColumn?connectionName=Db&schemaName={schema}&tableName=product&columnName=categoryId"));
        // The rows of category are copied into product, with title mapped onto name.
        await Read(await owner.PostAsync($"{api}/CopyTable?connectionName=Db", Json($$"""{"sourceSchema":"{{schema}}","sourceTable":"category","destSchema":"{{schema}}","destTable":"product","columns":[{"sourceColumn":"title","destColumn":"name"}]}""")));
        await Read(await owner.DeleteAsync($"{api}/DropTable?connectionName=Db&schemaName={schema}&tableName=category"));
        // With category dropped, product is the only table or view left in the schema.
        Assert.Single(await Read(await owner.GetAsync($"{api}/GetTablesAndViews?connectionName=Db")), t => (string)t["schema"]! == schema);
    }

    [Theory]
    [InlineData("MYSQL")]
    [InlineData("POSTGRES")]
    public async Task ACsvFileIsUploadedTypedAndImportedIntoANewTable(string engine)
    {
        var (owner, appId) = await factory.CreateApp();
        var (connection, schema) = await NewDatabase(engine);
        await Read(await owner.PostAsync($"/api/Apps/{appId}/Connections/PostConnection", Json(connection)));
        string api = $"/api/Apps/{appId}/Upload";

        var form = new MultipartFormDataContent();
        // The header row plus three data rows give 4 records. "Pen, blue" is quoted so its comma
        // stays inside one field.
        var csv = new ByteArrayContent(Encoding.UTF8.GetBytes("Name,Price,Added\r\n\"Pen, blue\",1.50,2026-01-02\r\nInk,7.25,2026-02-03\r\nPaper,3,2026-03-04\r\n"));
        csv.Headers.ContentType = new MediaTypeHeaderValue("text/csv");
        form.Add(csv, "file", "items.csv");
        var file = await Read(await owner.PostAsync($"{api}/UploadDataFile", form));
        string key = (string)file["key"]!;
        Assert.Equal(4, (int)file["recordCount"]!);

        // Price is inferred as Real: "3" alone would be an integer, but 1.50 and 7.25 are not.
        var settings = await Read(await owner.PostAsync($"{api}/SetConversionSettings?key={key}&firstRecordIsFieldNames=true&culture=en-US", null));
        Assert.Equal(["Text", "Real", "Date"], settings["fieldTypes"]!.Select(t => (string)t!));

        // Forcing Integer on Price reports only the values that fail, 1.50 and 7.25, while "3"
        // passes.
        var errors = await Read(await owner.PostAsync($"{api}/ApplyFieldTypes?key={key}&firstRecordIsFieldNames=true&culture=en-US", Json("""["Text","Integer","Date"]""")));
        Assert.Equal(["1.50", "7.25"], errors.Select(e => (string)e["value"]!));
        Assert.All(errors, e => Assert.Equal("Price", (string?)e["fieldName"]));

        string columns = """[{"name":"Name","dataType":"Text"},{"name":"Price","dataType":"Real"},{"name":"Added","dataType":"Date"}]""";
        // The import creates a table named items, adding an id primary key column to the three
        // file columns.
        await Read(await owner.PostAsync($"{api}/ImportDataIntoTable?key={key}&connectionName=Db&firstRecordIsFieldNames=true&culture=en-US&tableName=items&primaryKeyColumnName=id", Json(columns)));
        JToken? job = null;
        // Polls up to 600 times with 100 ms between tries, about 60 seconds. The delay sits in the
        // increment clause, so the first check runs at once.
        for (int i = 0; i < 600 && (string?)job?["status"] != "Complete"; i++, await Task.Delay(100))
        {
            var jobs = await owner.GetAsync($"/api/Apps/{appId}/Jobs/GetJobs");
            // A response other than OK is treated as no job yet.
            job = jobs.StatusCode == HttpStatusCode.OK ? (await Read(jobs)).FirstOrDefault() : null;
            // A Failed status ends the test at once instead of waiting out the loop.
            Assert.NotEqual("Failed", (string?)job?["status"], StringComparer.Ordinal);
        }
        Assert.Equal("Complete", (string?)job?["status"]);

        var data = await Read(await owner.PostAsync($"/api/Apps/{appId}/Schema/GetTableData?connectionName=Db&maxRows=10", Json($$"""{"schema":"{{schema}}","objectName":"items"}""")));
        // The first cell of each row shows that all three rows arrived in file order.
        Assert.Equal(["Pen, blue", "Ink", "Paper"], data["data"]!.Select(r => (string)r[0]!));
        var firstTwo = await Read(await owner.PostAsync($"/api/Apps/{appId}/Schema/GetTableData?connectionName=Db&maxRows=2", Json($$"""{"schema":"{{schema}}","objectName":"items"}""")));
        // With three rows, maxRows=10 gives hasMoreRows false, while maxRows=2 returns 2 rows with
        // hasMoreRows true.
        Assert.Equal((2, false, true), (firstTwo["data"]!.Count(), (bool)data["hasMoreRows"]!, (bool)firstTwo["hasMoreRows"]!));
        string download = (string)(await Read(await owner.GetAsync($"/api/Apps/{appId}/Schema/DownloadTable?connection=Db&schema={schema}&table=items&file=items.csv&max=10")))!;
        // id is appended as the last column, and the stored price 1.50 comes back as 1.5.
        Assert.StartsWith("Name,Price,Added,id\r\n\"Pen, blue\",1.5", download);

        // Clears the finished import job by its id.
        await Read(await owner.GetAsync($"/api/Apps/{appId}/Jobs/ClearJob?jobId={job!["id"]}"));

        // A decimal comma is not read as a group separator: the import fails rather than store 15.
        form = new MultipartFormDataContent();
        csv = new ByteArrayContent(Encoding.UTF8.GetBytes("Weight\r\n\"1,5\"\r\n"));
        csv.Headers.ContentType = new MediaTypeHeaderValue("text/csv");
        form.Add(csv, "file", "weights.csv");
        key = (string)(await Read(await owner.PostAsync($"{api}/UploadDataFile", form)))["key"]!;
        await Read(await owner.PostAsync($"{api}/ImportDataIntoTable?key={key}&connectionName=Db&firstRecordIsFieldNames=true&culture=de-DE&tableName=weights&primaryKeyColumnName=id", Json("""[{"name":"Weight","dataType":"Real"}]""")));
        job = null;
        // Unlike the first loop, this one stops on either final status.
        for (int i = 0; i < 600 && (string?)job?["status"] is not ("Complete" or "Failed"); i++, await Task.Delay(100))
        {
            var jobs = await owner.GetAsync($"/api/Apps/{appId}/Jobs/GetJobs");
            // The job is picked by its title, so no other job in the list can be matched.
            job = jobs.StatusCode == HttpStatusCode.OK ? (await Read(jobs)).FirstOrDefault(j => (string?)j["title"] == "Importing data into weights") : null;
        }
        Assert.Equal("Failed", (string?)job?["status"]);
        await Read(await owner.PostAsync($"{api}/Test", Json("""{"error":"e","lineNumber":3}""")));
    }
}
