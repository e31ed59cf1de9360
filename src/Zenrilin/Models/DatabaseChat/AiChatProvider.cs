using System.Globalization;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Zenrilin.DataProviders;
using Zenrilin.Specification;

namespace Zenrilin.Models.DatabaseChat;

/// <summary>
/// A model API the database chat talks to. The providers differ in the API; the tools they offer
/// the model (query_database, show_chart) and the prompts are shared here.
/// </summary>
public abstract class AiChatProvider(ILogger logger)
{
    /// <summary>The rows a query the model runs may answer, and of those, how many go back to the model.</summary>
    private const int MaxRows = 500;
    private const int RowsForModel = 50;

    protected static readonly HttpClient httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };

    /// <summary>The model APIs write snake_case names (stop_reason, tool_calls, call_id).</summary>
    protected static readonly JsonSerializerSettings JsonSettings = new()
    {
        ContractResolver = new DefaultContractResolver { NamingStrategy = new SnakeCaseNamingStrategy() }
    };

    protected ILogger Logger { get; } = logger;

    public abstract Task ChatAsync(Model model, string systemPrompt, List<ChatHistoryMessage> history, string userMessage, Connection connection, ChatBubbleSink bubbles);

    public abstract Task<SqlQueryClassification> ClassifySqlAsync(Model model, string sql);

    public abstract Task<SqlExplanation> ExplainSqlAsync(Model model, string sql);

    public static AiChatProvider Create(ModelApiCompatibility apiCompatibility, ILogger logger) => apiCompatibility switch
    {
        ModelApiCompatibility.OpenAIChatCompletions => new OpenAiChatProviderV1(logger),
        ModelApiCompatibility.Anthropic => new ClaudeChatProvider(logger),
        _ => new OpenAiChatProvider(logger),
    };

    public static string BuildSystemPrompt(string rdbmsName, string ddl) =>
        $"You answer questions about a {rdbmsName} database whose schema follows.\n\n{ddl}\n\n" +
        "To answer from the data, call query_database with one read-only SELECT in the database's dialect and a short title; " +
        "the rows are shown to the user and their first rows come back to you. To show a chart, call show_chart. " +
        "Never change data. Keep answers short, and say so when the schema cannot answer a question.";

    /// <summary>
    /// Runs the model's query when it is a single read-only SELECT, shows its rows, and answers the
    /// model the first rows as JSON, or why the query was refused or failed.
    /// </summary>
    protected async Task<string> ExecuteQueryToolAsync(Connection connection, string sql, string? title, ChatBubbleSink bubbles)
    {
        var (result, error) = await RunReadOnly(connection, sql);
        if (result == null)
            return error!;
        await bubbles.AddAsync(new ChatBubble { Type = BubbleType.Table, Title = title, Sql = sql, Fields = result.Fields, Data = result.Data, HasMoreRows = result.HasMoreRows });
        return JsonConvert.SerializeObject(new
        {
            columns = result.Fields.Select(f => f.FieldName),
            rows = result.Data.Take(RowsForModel),
            rowCount = result.Data.Count,
            truncated = result.HasMoreRows || result.Data.Count > RowsForModel
        });
    }

    /// <summary>
    /// Runs the chart's query and shows the chart: its type, title, axes (label, or title in the
    /// Chat Completions tools) and series.
    /// </summary>
    protected async Task<string> BuildChartBubbleAsync(JToken? args, Connection connection, ChatBubbleSink bubbles)
    {
        string? sql = args?["sql"]?.Value<string>();
        if (string.IsNullOrWhiteSpace(sql))
            return "The chart needs the sql of its data.";
        var (result, error) = await RunReadOnly(connection, sql);
        if (result == null)
            return error!;

        string? Label(JToken? axis) => axis?["label"]?.Value<string>() ?? axis?["title"]?.Value<string>();
        var chart = new JObject
        {
            ["chartType"] = args!["chart_type"]?.Value<string>(),
            ["xAxis"] = new JObject { ["field"] = args["x_axis"]?["field"]?.Value<string>(), ["label"] = Label(args["x_axis"]) },
            ["yAxis"] = new JObject { ["label"] = Label(args["y_axis"]) },
            ["series"] = new JArray((args["series"] as JArray ?? new JArray()).Select(s => new JObject
            {
                ["name"] = s["name"]?.Value<string>(), ["yField"] = s["y_field"]?.Value<string>(), ["zField"] = s["z_field"]?.Value<string>()
            }))
        };
        await bubbles.AddAsync(new ChatBubble { Type = BubbleType.Chart, Title = args["title"]?.Value<string>(), Sql = sql, Fields = result.Fields, Data = result.Data, Chart = chart });
        return $"The chart is shown, with {result.Data.Count} rows.";
    }

    private async Task<(QueryResult? Result, string? Error)> RunReadOnly(Connection connection, string sql)
    {
        using var dataProvider = ProviderConfig.CreateDataProvider(connection);
        if (!((DataProvider)dataProvider).IsReadOnlySelect(sql, out string reason))
            return (null, "The query was refused: " + reason);
        try
        {
            return (await DataProviderUtil.ExecuteQuery(dataProvider, sql, null, false, MaxRows), null);
        }
        catch (Exception e) when (e is System.Data.Common.DbException or ApplicationException)
        {
            Logger.LogWarning("[{Operation}] the model's query failed: {Message}", "ChatQuery", e.Message);
            return (null, "The query failed: " + e.Message);
        }
    }

    protected string BuildClassifySqlPrompt(string sql) =>
        "Classify the data source of this SQL statement. Answer with exactly one word: tables_only if it reads only database tables, " +
        "inline_only if it reads only values written in the statement itself, mixed if both.\n\n" + sql;

    protected string BuildExplainSqlPrompt(string sql) =>
        "Explain what this SQL statement does for someone who does not read SQL. Answer with a JSON object " +
        "{\"summary\": one sentence, \"steps\": [short sentences in the order the database works]}.\n\n" + sql;

    /// <summary>
    /// The explanation in the model's answer: the JSON object in it, even with text or a code
    /// fence around it; an answer without one becomes the summary.
    /// </summary>
    protected SqlExplanation ParseSqlExplanation(string text)
    {
        int start = text.IndexOf('{'), end = text.LastIndexOf('}');
        if (start >= 0 && end > start)
        {
            try
            {
                return JsonConvert.DeserializeObject<SqlExplanation>(text[start..(end + 1)]) ?? new SqlExplanation();
            }
            catch (JsonException)
            {
            }
        }
        return new SqlExplanation { Summary = text.Trim() };
    }
}
