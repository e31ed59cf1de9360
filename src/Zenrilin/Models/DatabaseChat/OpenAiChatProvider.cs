/*
 * Drives a tool-using conversation in the OpenAI Responses request format and answers two
 * single-shot SQL questions through the same endpoint. ChatAsync builds an input list headed by a
 * system message (the caller's prompt plus SystemPromptAddendum) and posts it with the tool
 * schemas from BuildToolDefinitions. It shows any output text as a bubble, runs each function_call
 * through the base class's query or chart helper, and appends a function_call_output for it.
 * Rounds repeat until a reply has no function calls. GetOutputText joins message text and is used
 * by all three request methods.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Zenrilin.Models.DatabaseChat;

public class OpenAiChatProvider : AiChatProvider
{
    /// <summary>
    /// Appended to the system prompt of chat requests only. It steers the model to call show_chart
    /// without being asked and to write longer markdown summaries after its tool calls. The leading
    /// line break keeps it apart from the caller's prompt, and the doubled quotes are escapes
    /// inside the verbatim string.
    /// </summary>
    private const string SystemPromptAddendum = @"
Additional guidance on charts and summaries:

Charts: Call show_chart proactively - do not wait for the user to ask for a chart. Whenever
a result would be easier to understand visually, show a chart in addition to (or instead of)
the table. This includes trends over time, comparisons across categories, rankings,
distributions, proportions of a whole, and relationships between numeric values. As a rule
of thumb, if a result has a category or date column and one or more numeric columns with
more than a handful of rows, chart it. Skip charts only for single values, lists of
individual records, or mostly textual results. Pick the chart type that fits the data
(line/area for time series, bar/horizontal_bar for categories, pie/donut for share of a
whole with few slices, scatter/bubble for correlations).

Summaries: ""Do not repeat the data"" means do not restate the table row by row. It does NOT
mean your answer should be short. After your tool calls, write a thorough, well-organized
analysis using markdown (headings, bullet points, bold for key figures) that:
- Starts by directly answering the user's question.
- Highlights the key findings with specific numbers: the largest and smallest values,
  totals, averages, percentages, and notable differences or changes.
- Points out patterns, trends, outliers, and anything surprising, and offers likely
  explanations where reasonable.
- Mentions relevant caveats about the data (missing values, small samples, date ranges).
- Ends with one to three suggested follow-up questions the user might want to explore.
A single sentence is almost never an adequate summary; aim for several short paragraphs
or a structured list.";

    public OpenAiChatProvider(ILogger logger) : base(logger)
    {
    }

    /// <summary>
    /// Runs one user turn to completion: it builds the input list once, then loops over request
    /// rounds, writing bubbles as output arrives. HTTP failures and truncation surface as
    /// exceptions, and bubbles already added stay in place.
    /// </summary>
    public override async Task ChatAsync(
        Model model, string systemPrompt,
        List<ChatHistoryMessage> history, string userMessage,
        Zenrilin.Specification.Connection connection, ChatBubbleSink bubbles)
    {
        // Holds anonymous message objects and cloned JSON output items side by side, and the whole
        // list is serialized again each round.
        var input = new List<object>();

        // The system prompt travels as the first input message, with the addendum joined directly
        // after it.
        input.Add(new { role = "system", content = systemPrompt + SystemPromptAddendum });

        // Prior turns are replayed as plain text only, so earlier tool calls are not part of what
        // the model sees.
        foreach (var message in history)
            input.Add(new { role = message.Role, content = message.Text });

        input.Add(new { role = "user", content = userMessage });

        var tools = BuildToolDefinitions();

        // Each pass is one API round. It ends only at the break when a reply has no function
        // calls, or through an exception.
        while (true)
        {
            var inputJson = JArray.FromObject(input);

            // The request sets no output token cap of its own.
            var requestBody = new
            {
                model = model.ModelName,
                input = inputJson,
                tools = tools
            };

            // A new HttpRequestMessage is built each round, since one can be sent only once. The
            // key goes in a Bearer Authorization header.
            var request = new HttpRequestMessage(HttpMethod.Post, model.Endpoint);
            request.Headers.Add("Authorization", $"Bearer {model.ApiKey}");
            request.Content = new StringContent(
                JsonConvert.SerializeObject(requestBody, Formatting.None),
                System.Text.Encoding.UTF8, "application/json"
            );

            var httpResponse = await httpClient.SendAsync(request);
            var rawBody = await httpResponse.Content.ReadAsStringAsync();

            if (!httpResponse.IsSuccessStatusCode)
                throw new HttpRequestException($"OpenAI API error: {rawBody}");

            var response = JsonConvert.DeserializeObject<OpenAiResponse>(rawBody, JsonSettings)!;

            // Parsed a second time as raw JSON so output items can be copied back into the input
            // untouched, including fields the typed classes lack.
            var responseJson = JToken.Parse(rawBody);

            // Truncation is raised before any bubble or tool call from this reply is handled.
            // Other incomplete reasons fall through and are treated like a finished reply.
            if (response.Status == "incomplete" &&
                response.IncompleteDetails?.Reason == "max_output_tokens")
            {
                throw new InvalidOperationException("AI response was truncated because it exceeded the max_output_tokens limit.");
            }

            // Text is shown before the tool calls run, so commentary in the same reply lands ahead
            // of any result bubbles.
            var text = GetOutputText(response);

            if (!string.IsNullOrWhiteSpace(text))
                await bubbles.AddAsync(new ChatBubble
                {
                    Type = BubbleType.Text,
                    Content = text
                });

            // A missing output list counts as no calls and ends the loop.
            var toolCalls = response.Output?.Where(item => item.Type == "function_call").ToList() ?? [];

            if (toolCalls.Count == 0)
                break;

            // Every output item of this reply is appended in order, so each function_call_output
            // added below follows the function_call with the same call_id.
            var outputItems = responseJson["output"] as JArray;

            if (outputItems is not null)
                foreach (var item in outputItems)
                    input.Add(item.DeepClone());

            foreach (var toolCall in toolCalls)
            {
                // Arguments arrive as a JSON string and are parsed here. A missing or malformed
                // string throws and ends the turn.
                var arguments = JToken.Parse(toolCall.Arguments!);
                string result;

                if (toolCall.Name == "query_database")
                {
                    // sql is required by the schema. If it is missing, these null-forgiving reads
                    // end in an exception rather than a tool error.
                    var sql = arguments["sql"]!.Value<string>()!;
                    // title may be absent, in which case it is null.
                    var title = arguments["title"]?.Value<string>();
                    result = await ExecuteQueryToolAsync(connection, sql, title, bubbles);
                }
                else if (toolCall.Name == "show_chart")
                {
                    result = await BuildChartBubbleAsync(arguments, connection, bubbles);
                }
                else
                {
                    // Unknown names go back to the model as result text so the next round can
                    // continue.
                    result = $"Unknown tool: {toolCall.Name}";
                }

                // call_id pairs this output with its function_call. The output is sent as part of
                // the next round's input.
                input.Add(new
                {
                    type = "function_call_output",
                    call_id = toolCall.CallId,
                    output = result
                });
            }
        }
    }

    /// <summary>
    /// Uses the caller's model name, capped at 50 output tokens.
    /// </summary>
    public override async Task<SqlQueryClassification> ClassifySqlAsync(Model model, string sql)
    {
        var requestBody = new
        {
            model = model.ModelName,
            input = new[]
            {
                new { role = "user", content = BuildClassifySqlPrompt(sql) }
            },
            max_output_tokens = 50
        };

        var request = new HttpRequestMessage(HttpMethod.Post, model.Endpoint);
        request.Headers.Add("Authorization", $"Bearer {model.ApiKey}");
        request.Content = new StringContent(
            JsonConvert.SerializeObject(requestBody, Formatting.None),
            System.Text.Encoding.UTF8, "application/json"
        );

        var httpResponse = await httpClient.SendAsync(request);
        var rawBody = await httpResponse.Content.ReadAsStringAsync();

        if (!httpResponse.IsSuccessStatusCode)
            throw new HttpRequestException($"OpenAI API error: {rawBody}");

        var response = JsonConvert.DeserializeObject<OpenAiResponse>(rawBody, JsonSettings)!;
        // Text from all message items is joined, then trimmed and lower-cased, so "TABLES_ONLY"
        // maps to TablesOnly. Anything other than the three labels, including empty output,
        // becomes Unknown.
        var text = GetOutputText(response).Trim().ToLower();

        return text switch
        {
            "tables_only" => SqlQueryClassification.TablesOnly,
            "inline_only" => SqlQueryClassification.InlineOnly,
            "mixed" => SqlQueryClassification.Mixed,
            _ => SqlQueryClassification.Unknown
        };
    }

    /// <summary>
    /// Asks for JSON-object output through text.format so the reply text can go straight to
    /// ParseSqlExplanation. The cap is 2048 output tokens.
    /// </summary>
    public override async Task<SqlExplanation> ExplainSqlAsync(Model model, string sql)
    {
        var requestBody = new
        {
            model = model.ModelName,
            input = new[]
            {
                new { role = "user", content = BuildExplainSqlPrompt(sql) }
            },
            max_output_tokens = 2048,
            text = new
            {
                format = new { type = "json_object" }
            }
        };

        var request = new HttpRequestMessage(HttpMethod.Post, model.Endpoint);
        request.Headers.Add("Authorization", $"Bearer {model.ApiKey}");
        request.Content = new StringContent(
            JsonConvert.SerializeObject(requestBody, Formatting.None),
            System.Text.Encoding.UTF8, "application/json"
        );

        var httpResponse = await httpClient.SendAsync(request);
        var rawBody = await httpResponse.Content.ReadAsStringAsync();

        if (!httpResponse.IsSuccessStatusCode)
            throw new HttpRequestException($"OpenAI API error: {rawBody}");

        var response = JsonConvert.DeserializeObject<OpenAiResponse>(rawBody, JsonSettings)!;

        return ParseSqlExplanation(GetOutputText(response));
    }

    /// <summary>
    /// Concatenates, in order, every output_text part of every message item and skips null text.
    /// Function_call items and other part types add nothing. The result is an empty string when
    /// Output is null or no text exists, for example when a reply contains only function calls.
    /// </summary>
    private static string GetOutputText(OpenAiResponse response)
    {
        if (response.Output is null) return "";

        return string.Concat(
            response.Output
                .Where(item => item.Type == "message" && item.Content is not null)
                .SelectMany(item => item.Content!)
                .Where(content => content.Type == "output_text")
                .Select(content => content.Text)
                .Where(value => value is not null)
        );
    }

    /// <summary>
    /// The same two tools as the Claude provider, in the flat function format with type and
    /// parameters. The names must match the dispatch in ChatAsync.
    /// </summary>
    private static JArray BuildToolDefinitions()
    {
        return JArray.FromObject(new object[]
        {
            new
            {
                // The show_chart description below adds guidance telling the model not to swap the
                // category and value fields for horizontal_bar.
                type        = "function",
                name        = "query_database",
                description = "Run a read-only SQL SELECT query on the database and return results as JSON",
                parameters  = new
                {
                    type = "object",
                    properties = new
                    {
                        sql = new { type = "string", description = "The SELECT SQL query to execute" },
                        title = new { type = "string", description = "Short plain-English title describing what this query retrieves, e.g. \"Total sales by region\"" }
                    },
                    required = new[] { "sql", "title" }
                }
            },
            new
            {
                type        = "function",
                name        = "show_chart",
                description = "Execute a SQL query and display the results as a chart. For pie/donut, x_axis.field is the slice label field and use one series with the value field. For stacked_bar/stacked_area, each series stacks on top of the previous. For horizontal_bar, use when category labels are long. The bars are drawn sideways, but the fields are assigned exactly as for a vertical bar chart: x_axis.field is still the category (label) column, shown down the left side, and each series y_field is still the numeric value column, shown as bar length. Do not swap them. For bubble, use three numeric fields: x_axis.field, series y_field, and series z_field (controls bubble size).",
                parameters  = new
                {
                    type = "object",
                    properties = new
                    {
                        sql = new { type = "string", description = "The SELECT SQL query to execute for chart data" },
                        chart_type = new
                        {
                            type = "string",
                            @enum = new[] { "bar", "stacked_bar", "horizontal_bar", "line", "area", "stacked_area", "scatter", "bubble", "pie", "donut" }
                        },
                        title = new { type = "string" },
                        x_axis = new
                        {
                            type = "object",
                            properties = new
                            {
                                field = new { type = "string" },
                                label = new { type = "string" }
                            },
                            required = new[] { "field" }
                        },
                        y_axis = new
                        {
                            type = "object",
                            properties = new
                            {
                                label = new { type = "string" }
                            }
                        },
                        series = new
                        {
                            type = "array",
                            description = "One or more data series to plot",
                            items = new
                            {
                                type = "object",
                                properties = new
                                {
                                    name = new { type = "string", description = "Legend label" },
                                    y_field = new { type = "string" },
                                    z_field = new { type = "string", description = "Data field controlling bubble size (bubble charts only)" }
                                },
                                required = new[] { "name", "y_field" }
                            }
                        }
                    },
                    required = new[] { "sql", "chart_type", "x_axis", "series" }
                }
            }
        });
    }

    /// <summary>
    /// Status and IncompleteDetails are read only by the truncation check in ChatAsync.
    /// </summary>
    private class OpenAiResponse
    {
        public string? Status { get; set; }
        public OpenAiIncompleteDetails? IncompleteDetails { get; set; }
        public List<OpenAiOutputItem>? Output { get; set; }
    }

    private class OpenAiIncompleteDetails
    {
        public string? Reason { get; set; }
    }

    /// <summary>
    /// One class covers both item kinds read here: message items supply Content, and function_call
    /// items supply CallId, Name and Arguments.
    /// </summary>
    private class OpenAiOutputItem
    {
        public string? Type { get; set; }
        public string? Role { get; set; }
        public List<OpenAiContentItem>? Content { get; set; }
        public string? CallId { get; set; }
        public string? Name { get; set; }
        /// <summary>
        /// Kept as the raw JSON string from the response and parsed once per call in ChatAsync.
        /// </summary>
        public string? Arguments { get; set; }
    }

    /// <summary>
    /// Only parts whose Type is output_text contribute text in GetOutputText.
    /// </summary>
    private class OpenAiContentItem
    {
        public string? Type { get; set; }
        public string? Text { get; set; }
    }
}
