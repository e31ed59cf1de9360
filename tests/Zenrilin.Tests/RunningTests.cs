/*
 * Runs apps end to end over a database table holding Pen and Ink: reading rows through sheets,
 * reports, forms and queries, writing records one by one or in a sheet batch, storing attachments
 * and sending webhooks. Most tests start from RunnableApp, which adds the query Items before the
 * sheet, report and form because all three name it. Rows come back as arrays indexed by column, in
 * the order id, name, price, added, double_price that the CSV header shows. Work the server
 * finishes after answering, such as removing a file or calling a webhook, is awaited by polling up
 * to 600 times at 100 ms, about 60 seconds.
 */
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using Npgsql;
using static Zenrilin.Tests.Api;

namespace Zenrilin.Tests;

/// <summary>
/// Running an app: reading data through sheets, reports, forms and queries; changing records; attachments; webhooks.
/// </summary>
public class RunningTests(ZenrilinFactory factory) : IClassFixture<ZenrilinFactory>
{
    /// <summary>The app of ArtifactTests.AppWithTable, with the query Items over its table (and a calculated field), a sheet, a report and a form.</summary>
    private async Task<(HttpClient Owner, string AppId, string Table, string Api)> RunnableApp(string webhookUrl = null)
    {
        var (owner, appId, table) = await ArtifactTests.AppWithTable(factory);
        string api = $"/api/Apps/{appId}";
        await Read(await owner.PostAsync($"{api}/Queries/CreateSimpleQuery?queryName=Items&connectionName=Pg&schema=public&table={table}", null));
        // double_price is the expression price * 2, sent as a JSON string, and becomes column 4 of
        // Items.
        await Read(await owner.PostAsync($"{api}/Query/AddCalculatedField?queryName=Items&fieldName=double_price", Json("\"price * 2\"")));
        await Read(await owner.PostAsync($"{api}/Sheets/CreateSheet", Json("""{"sheetName":"Sheet","queryName":"Items","columns":[]}""")));
        await Read(await owner.PostAsync($"{api}/Reports/CreateReport", Json("""{"reportName":"Report","queryName":"Items"}""")));
        // With no URL the form gets an empty webhook list. Otherwise one enabled POST webhook,
        // Notify, fires on create. In the $$$ raw string only {{{webhookUrl}}} is interpolated, so
        // the {{name}} template and the JSON braces stay literal text.
        string webhooks = webhookUrl == null ? "[]" : $$$"""[{"name":"Notify","enabled":true,"url":"{{{webhookUrl}}}","method":"POST","onCreate":true,"body":"{\"item\":\"{{name}}\"}"}]""";
        await Read(await owner.PostAsync($"{api}/Forms/CreateForm", Json($$"""{"formName":"Form","queryName":"Items","fields":[],"webhooks":{{webhooks}}}""")));
        return (owner, appId, table, api);
    }

    /// <summary>
    /// Each pair becomes name, alias set to the same name, and dataType, listed in the same order
    /// as the values array each call sends with it.
    /// </summary>
    private static object Fields(params (string Name, string Type)[] fields) => fields.Select(f => new { name = f.Name, alias = f.Name, dataType = f.Type }).ToArray();

    /// <summary>
    /// Reads Pen and Ink through each artifact kind, then through custom queries, raw SQL, schema
    /// discovery and CSV download.
    /// </summary>
    [Fact]
    public async Task SheetsReportsFormsAndQueriesAnswerTheirRows()
    {
        var (owner, appId, table, api) = await RunnableApp();
        var sheet = await Read(await owner.GetAsync($"{api}/Data/GetSheet?sheetName=Sheet"));
        Assert.Equal(["Pen", "Ink"], sheet["data"]!.Select(r => (string)r[1]!));
        Assert.Equal(2, (await Read(await owner.GetAsync($"{api}/Data/GetReport?reportName=Report")))["data"]!.Count());
        Assert.Equal(2, (await Read(await owner.GetAsync($"{api}/Data/GetForm?formName=Form&includeData=true")))["data"]!.Count());

        var run = await Read(await owner.PostAsync($"{api}/Data/RunQuery?execFormulas=true&maxRows=10", Json("""{"queryName":"Items","parameterValues":[]}""")));
        // double_price is column 4, so 14.5 here means price * 2 evaluated on Ink's price of 7.25.
        Assert.Equal(14.5, (double)run["data"]!.Single(r => (string)r[1]! == "Ink")[4]!);
        // The formula script replaces price with record[2].rawValue, 2 being price's column, and
        // wraps each operand in parentheses.
        Assert.Contains("\"double_price\": function (record) { return (record[2].rawValue) * (2); }", (string)(await Read(await owner.GetAsync($"{api}/Data/GetFormulas?sheetName=Sheet")))!);

        // With minPrice 5 only Ink is returned, since Pen's price is 1.50, as the CSV below shows.
        await Read(await owner.PostAsync($"{api}/Queries/CreateQuery", Json($$"""{"queryName":"Dear","connectionName":"Pg","isCustomQuery":true,"statement":"select name from public.{{table}} where price > @minPrice","parameters":[{"name":"minPrice"}],"fields":[{"fieldName":"name","dataType":"Text"}]}""")));
        var dear = await Read(await owner.PostAsync($"{api}/Data/RunQuery?maxRows=10", Json("""{"queryName":"Dear","parameterValues":[{"name":"minPrice","value":5}]}""")));
        Assert.Equal(["Ink"], dear["data"]!.Select(r => (string)r[0]!));

        // A select is answered under queryResult and a changing statement with rowsAffected. The
        // update sets price to itself, so nothing changes, yet both rows, priced under 100, are
        // counted.
        var sql = await Read(await owner.PostAsync($"{api}/Data/ExecuteSQL?connectionName=Pg&maxRows=10", Json($$"""{"sql":"select count(*) as n from public.{{table}}"}""")));
        Assert.Equal(2, (int)sql["queryResult"]!["data"]![0]![0]!);
        var update = await Read(await owner.PostAsync($"{api}/Data/ExecuteSQL?connectionName=Pg&maxRows=10", Json($$"""{"sql":"update public.{{table}} set price = price where price < @p","parameterValues":[{"name":"p","value":100}]}""")));
        Assert.Equal(2, (int)update["rowsAffected"]!);

        // The parameter is listed by name without its @ sign.
        var schema = await Read(await owner.PostAsync($"{api}/Data/GetQuerySchema", Json($$"""{"connectionName":"Pg","statement":"select name, price from public.{{table}} where id = @id"}""")));
        Assert.Equal(["id"], schema["parameters"]!.Select(p => (string)p!));
        // The CSV has CRLF line ends, with price written as 1.50 and double_price as 3; the file
        // text becomes the assertion's message if the prefix differs.
        string csv = (string)(await Read(await owner.GetAsync($"{api}/Data/DownloadQueryResult?query=Items&parameters=[]&file=items.csv&maxRows=10")))!;
        Assert.True(csv.StartsWith("id,name,price,added,double_price\r\n1,Pen,1.50,2026-01-02,3\r\n"), csv);
    }

    /// <summary>
    /// The same update is sent twice. The second carries oldValues 2.5 while the row already holds
    /// 3.0, so it is refused with the concurrency message. After the delete, a reload by the same
    /// key fails.
    /// </summary>
    [Fact]
    public async Task RecordsAreCreatedUpdatedReloadedAndDeletedAndAStaleUpdateConflicts()
    {
        var (owner, appId, table, api) = await RunnableApp();
        var created = await Read(await owner.PostAsync($"{api}/Form/CreateRecord", Json(new { formName = "Form", fields = Fields(("name", "Text"), ("price", "Real")), values = new object[] { "Glue", 2.5 } })));
        // The new id arrives as a string and is parsed to an int for the key.
        string id = (string)created["masterRecordIdentity"]!;
        var key = new[] { new { column = "id", value = (object)int.Parse(id) } };
        var reloaded = await Read(await owner.PostAsync($"{api}/Form/ReloadRecord?formName=Form", Json(key)));
        Assert.Equal("Glue", (string?)reloaded[1]);

        var change = new { formName = "Form", primaryKeyValues = key, fields = Fields(("price", "Real")), oldValues = new object[] { 2.5 }, values = new object[] { 3.0 } };
        await Read(await owner.PostAsync($"{api}/Form/UpdateRecord", Json(change)));
        var stale = await owner.PostAsync($"{api}/Form/UpdateRecord", Json(change));
        Assert.False(stale.IsSuccessStatusCode);
        Assert.Contains("Someone else may have updated the record", await stale.Content.ReadAsStringAsync());

        var delete = new HttpRequestMessage(HttpMethod.Delete, $"{api}/Form/DeleteRecord") { Content = Json(new { formName = "Form", primaryKeyValues = key }) };
        await Read(await owner.SendAsync(delete));
        Assert.False((await owner.PostAsync($"{api}/Form/ReloadRecord?formName=Form", Json(key))).IsSuccessStatusCode);
    }

    /// <summary>
    /// One request inserts Tape, renames row 1 from Pen to Pencil (with Pen given as its old value)
    /// and deletes row 2, Ink; every result must read Success. Names are sorted before comparison
    /// so row order does not matter.
    /// </summary>
    [Fact]
    public async Task ASheetBatchInsertsUpdatesAndDeletesInOneGo()
    {
        var (owner, appId, table, api) = await RunnableApp();
        var batch = new
        {
            sheetName = "Sheet",
            insertList = new[] { new { clientId = "n1", fields = Fields(("name", "Text"), ("price", "Real")), values = new object[] { "Tape", 4.0 } } },
            updateList = new[] { new { clientId = "u1", primaryKeyValues = new[] { new { column = "id", value = (object)1 } }, fields = Fields(("name", "Text")), oldValues = new object[] { "Pen" }, values = new object[] { "Pencil" } } },
            deleteList = new[] { new { clientId = "d1", primaryKeyValues = new[] { new { column = "id", value = (object)2 } } } },
        };
        var results = await Read(await owner.PostAsync($"{api}/Sheets/MakeBatchChanges", Json(batch)));
        Assert.All(results, r => Assert.Equal("Success", (string?)r["errorCode"]));
        var sheet = await Read(await owner.GetAsync($"{api}/Data/GetSheet?sheetName=Sheet"));
        Assert.Equal(["Pencil", "Tape"], sheet["data"]!.Select(r => (string)r[1]!).Order());
    }

    /// <summary>
    /// Download, rename and delete all name the file by id and current name, so after the rename
    /// only memo.txt is used. An upload named setup.EXE gets 400.
    /// </summary>
    [Fact]
    public async Task AttachmentsAreUploadedDownloadedRenamedAndDeleted()
    {
        var (owner, appId, table, api) = await RunnableApp();
        var form = new MultipartFormDataContent { { new ByteArrayContent(Encoding.UTF8.GetBytes("hello attachment")), "file", "note.txt" } };
        ((ByteArrayContent)form.First()).Headers.ContentType = new("text/plain");
        var attachment = await Read(await owner.PostAsync($"{api}/Attachment/UploadAttachment", form));
        string id = (string)attachment["id"]!;
        Assert.Equal("hello attachment", await (await owner.GetAsync($"{api}/Attachment/DownloadAttachment?attachmentId={id}&fileName=note.txt&mimeType=text/plain")).Content.ReadAsStringAsync());

        // Rename is sent as a DELETE with the old and new names in the query string.
        await Read(await owner.DeleteAsync($"{api}/Attachment/RenameAttachment?attachmentId={id}&oldName=note.txt&newName=memo.txt"));
        Assert.Equal("hello attachment", await (await owner.GetAsync($"{api}/Attachment/DownloadAttachment?attachmentId={id}&fileName=memo.txt&mimeType=text/plain")).Content.ReadAsStringAsync());
        await Read(await owner.DeleteAsync($"{api}/Attachment/DeleteAttachment?attachmentId={id}&fileName=memo.txt"));
        Assert.False((await owner.GetAsync($"{api}/Attachment/DownloadAttachment?attachmentId={id}&fileName=memo.txt&mimeType=text/plain")).IsSuccessStatusCode);

        var blocked = new MultipartFormDataContent { { new ByteArrayContent([1]), "file", "setup.EXE" } };
        Assert.Equal(HttpStatusCode.BadRequest, (await owner.PostAsync($"{api}/Attachment/UploadAttachment", blocked)).StatusCode);
    }

    /// <summary>
    /// Direct SQL adds a files column, puts text that is not a list into row 2, and adds a table
    /// whose row refers to item 1, so item 1 cannot be deleted while that row exists.
    /// </summary>
    [Fact]
    public async Task AnAttachmentFieldKeepsItsFilesUntilItsRecordIsDeleted()
    {
        var (owner, appId, table) = await ArtifactTests.AppWithTable(factory);
        string api = $"/api/Apps/{appId}";
        await using var db = new NpgsqlConnection($"Host=127.0.0.1;Database=postgres;Username={ConnectionTests.DbUser};Password={ConnectionTests.DbPassword}");
        await db.OpenAsync();
        await new NpgsqlCommand($"alter table public.{table} add column files text; update public.{table} set files = 'not a list' where id = 2; create table public.{table}_use (item_id int references public.{table} (id)); insert into public.{table}_use values (1)", db).ExecuteNonQueryAsync();
        await Read(await owner.PostAsync($"{api}/Queries/CreateSimpleQuery?queryName=Items&connectionName=Pg&schema=public&table={table}", null));
        // One field list serves both the form and the sheet, marking files as an attachment field.
        string fields = """[{"valueField":"files","inputType":"Attachment"}]""";
        await Read(await owner.PostAsync($"{api}/Forms/CreateForm", Json($$"""{"formName":"Form","queryName":"Items","fields":{{fields}}}""")));
        await Read(await owner.PostAsync($"{api}/Sheets/CreateSheet", Json($$"""{"sheetName":"Sheet","queryName":"Items","columns":{{fields}}}""")));
        var upload = new MultipartFormDataContent { { new ByteArrayContent(Encoding.UTF8.GetBytes("kept")), "file", "note.txt" } };
        var attachment = await Read(await owner.PostAsync($"{api}/Attachment/UploadAttachment", upload));
        string download = $"{api}/Attachment/DownloadAttachment?attachmentId={attachment["id"]}&fileName=note.txt&mimeType=text/plain";
        object Key(int id) => new[] { new { column = "id", value = (object)id } };
        Task<HttpResponseMessage> Update(object change) => owner.PostAsync($"{api}/Attachment/UpdateAttachmentField", Json(change));

        // Adding the upload to item 1 answers a one-entry list; renaming an attachment id that is
        // not in the field gets 400.
        Assert.Single(await Read(await Update(new { action = "Add", formName = "Form", primaryKeyValues = Key(1), attachmentField = "files", attachment })));
        Assert.Equal(HttpStatusCode.BadRequest, (await Update(new { action = "Rename", formName = "Form", primaryKeyValues = Key(1), attachmentField = "files", attachmentId = "missing", newName = "x.txt" })).StatusCode);
        // A field that holds no list of attachments is not written over.
        Assert.Equal(HttpStatusCode.BadRequest, (await Update(new { action = "Add", formName = "Form", primaryKeyValues = Key(2), attachmentField = "files", attachment })).StatusCode);
        Assert.Equal("not a list", await new NpgsqlCommand($"select files from public.{table} where id = 2", db).ExecuteScalarAsync());

        // While another table refers to the record, neither the form nor the sheet deletes it, nor its file.
        var delete = () => new HttpRequestMessage(HttpMethod.Delete, $"{api}/Form/DeleteRecord") { Content = Json(new { formName = "Form", primaryKeyValues = Key(1) }) };
        Assert.False((await owner.SendAsync(delete())).IsSuccessStatusCode);
        // The sheet batch reports the refused delete inside its results as Failed rather than
        // through the HTTP status.
        var batch = await Read(await owner.PostAsync($"{api}/Sheets/MakeBatchChanges", Json(new { sheetName = "Sheet", insertList = Array.Empty<object>(), updateList = Array.Empty<object>(), deleteList = new[] { new { clientId = "d1", primaryKeyValues = Key(1) } } })));
        Assert.Equal("Failed", (string?)batch[0]!["errorCode"]);
        // The half-second pause leaves time for any removal done after the response, before the
        // file is checked to be still there.
        await Task.Delay(500);
        Assert.Equal("kept", await (await owner.GetAsync(download)).Content.ReadAsStringAsync());

        // Once the referring row is gone the delete succeeds. The file disappears later, so the
        // download is polled until it fails, for at most 60 seconds.
        await new NpgsqlCommand($"delete from public.{table}_use", db).ExecuteNonQueryAsync();
        await Read(await owner.SendAsync(delete()));
        for (int i = 0; i < 600 && (await owner.GetAsync(download)).IsSuccessStatusCode; i++)
            await Task.Delay(100);
        Assert.False((await owner.GetAsync(download)).IsSuccessStatusCode);
    }

    /// <summary>
    /// A local listener on a random port from 20000 to 29999 records every request body.
    /// TestWebhook fills the template from the given cells, position 1 being name, and returns
    /// success and the body it sent. Creating a record through Form then fires Notify, and the test
    /// waits up to 60 seconds for its body.
    /// </summary>
    [Fact]
    public async Task WebhooksAreTestedAndFireWhenARecordIsCreated()
    {
        using var listener = new HttpListener();
        int port = Random.Shared.Next(20000, 30000);
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var received = new List<string>();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                // The listener loop runs on another task, so it adds bodies under a lock on the
                // list.
                lock (received) received.Add(new StreamReader(context.Request.InputStream).ReadToEnd());
                context.Response.StatusCode = 200;
                context.Response.Close();
            }
        });

        var (owner, appId, table, api) = await RunnableApp($"http://127.0.0.1:{port}/hook");
        var test = await Read(await owner.PostAsync($"{api}/Webhook/TestWebhook?queryName=Items", Json(new
        {
            webhook = new { name = "Try", url = $"http://127.0.0.1:{port}/try", method = "POST", body = "{\"item\":\"{{name}}\"}" },
            cells = new[] { new { rawValue = (object)1 }, new { rawValue = (object)"Pen" } }
        })));
        Assert.True((bool)test["success"]!);
        Assert.Equal("{\"item\":\"Pen\"}", (string?)test["requestBody"]);

        // cellValues gives the cells the webhook template reads, with the id cell left null and
        // Clip at position 1.
        await Read(await owner.PostAsync($"{api}/Form/CreateRecord", Json(new { formName = "Form", fields = Fields(("name", "Text")), values = new object[] { "Clip" }, cellValues = new[] { new { rawValue = (object)null }, new { rawValue = (object)"Clip" } } })));
        for (int i = 0; i < 600 && !received.Contains("{\"item\":\"Clip\"}"); i++)
            await Task.Delay(100);
        Assert.Contains("{\"item\":\"Clip\"}", received);
    }
}
