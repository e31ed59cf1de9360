/*
 * Drives a tool-using conversation with the Anthropic Messages API and answers two single-shot SQL
 * questions through the same endpoint. ChatAsync keeps a growing message list and posts it each
 * round with the tool schemas from BuildToolDefinitions. It turns text blocks into chat bubbles,
 * runs each tool_use block through the base class's query or chart helpers, and feeds the results
 * back as a user turn until the model stops asking for tools. ClassifySqlAsync and ExplainSqlAsync
 * each send one prompt to the lower-cost model and read the first content block of the reply.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Zenrilin.Models.DatabaseChat;

public class ClaudeChatProvider : AiChatProvider
{
    private const string model = "claude-sonnet-4-6";
    /// <summary>
    /// Model name sent by the classify and explain calls in place of the caller's Model.ModelName.
    /// </summary>
    private const string lowCostModel = "claude-haiku-4-5-20251001";

    public ClaudeChatProvider(ILogger logger) : base(logger)
    {
    }

    /// <summary>
    /// Runs one user turn to completion: replayed history, then userMessage, then as many request
    /// rounds as the model needs tool calls. Output goes to bubbles as it arrives rather than being
    /// returned. HTTP failures and truncation surface as exceptions, and any bubbles already added
    /// stay in place.
    /// </summary>
    public override async Task ChatAsync(
        Model model, string systemPrompt,
        List<ChatHistoryMessage> history, string userMessage,
        Zenrilin.Specification.Connection connection, ChatBubbleSink bubbles)
    {
        var messages = new List<object>();

        // Prior turns are replayed as plain text only, so earlier tool calls are not part of what
        // the model sees.
        foreach (var message in history)
            messages.Add(new { role = message.Role, content = message.Text });

        messages.Add(new { role = "user", content = userMessage });

        var tools = BuildToolDefinitions();

        // Each pass is one API round. The loop ends only at the break below or through an
        // exception, so a model that keeps calling tools keeps the loop running.
        while (true)
        {
            // Serialized again every round because the previous pass appended assistant and
            // tool-result entries.
            var messagesJson = JArray.FromObject(messages);

            // The system prompt is sent as a text block with ephemeral cache_control, so the
            // unchanged prefix can be reused across rounds. max_tokens caps each reply at 8192
            // tokens.
            var requestBody = new
            {
                model = model.ModelName,
                max_tokens = 8192,
                system = new[]
                {
                    new { type = "text", text = systemPrompt, cache_control = new { type = "ephemeral" } }
                },
                tools = tools,
                messages = messagesJson
            };
            // A new HttpRequestMessage is built each round because a request message can be sent
            // only once.
            var request = new HttpRequestMessage(HttpMethod.Post, model.Endpoint);
            request.Headers.Add("x-api-key", model.ApiKey);
            request.Headers.Add("anthropic-version", "2023-06-01");
            request.Content = new StringContent(
                JsonConvert.SerializeObject(requestBody, Formatting.None),
                System.Text.Encoding.UTF8, "application/json"
            );

            var httpResponse = await httpClient.SendAsync(request);
            var rawBody = await httpResponse.Content.ReadAsStringAsync();

            if (!httpResponse.IsSuccessStatusCode)
                throw new HttpRequestException($"Claude API error: {rawBody}");

            // The typed view drives control flow. The raw body is parsed again below so the
            // assistant content can be echoed back verbatim.
            var response = JsonConvert.DeserializeObject<ClaudeResponse>(rawBody, JsonSettings)!;

            var responseJson = JToken.Parse(rawBody);
            // The assistant turn is stored exactly as returned, including its tool_use blocks,
            // because each tool_result in the next round must refer to a tool_use id in the
            // preceding assistant message.
            messages.Add(new { role = "assistant", content = responseJson["content"]!.DeepClone() });

            // Collects the results of every tool_use block in this reply, which are then sent
            // together as one user message.
            var toolResults = new List<object>();

            foreach (var block in response.Content)
            {
                if (block.Type == "text")
                {
                    // Blank or whitespace-only text blocks produce no bubble.
                    if (!string.IsNullOrWhiteSpace(block.Text))
                        await bubbles.AddAsync(new ChatBubble
                        {
                            Type = BubbleType.Text,
                            Content = block.Text
                        });
                }
                else if (block.Type == "tool_use")
                {
                    string result;

                    if (block.Name == "query_database")
                    {
                        // sql is required by the schema. If the model omits it, these
                        // null-forgiving reads end in an exception rather than a tool error.
                        var sql = block.Input!["sql"]!.Value<string>()!;
                        // title may be absent, in which case it stays null.
                        var title = block.Input["title"]?.Value<string>();
                        result = await ExecuteQueryToolAsync(connection, sql, title, bubbles);
                    }
                    else if (block.Name == "show_chart")
                    {
                        result = await BuildChartBubbleAsync(block.Input, connection, bubbles);
                    }
                    else
                    {
                        // An unknown tool name is reported back to the model as result text
                        // instead of throwing, so the conversation continues.
                        result = $"Unknown tool: {block.Name}";
                    }

                    // tool_use_id ties this result to the block that requested it.
                    toolResults.Add(new
                    {
                        type = "tool_result",
                        tool_use_id = block.Id,
                        content = result
                    });
                }
            }

            // Checked only after the blocks are handled, so the text bubbles and tool side effects
            // of a truncated reply have already happened.
            if (response.StopReason == "max_tokens")
                throw new InvalidOperationException("AI response was truncated because it exceeded the max_tokens limit.");

            // A reply with stop_reason tool_use and two tool_use blocks yields two results and
            // another round. end_turn, or a reply with no tool calls, ends the loop.
            if (response.StopReason == "end_turn" || toolResults.Count == 0)
                break;

            // Tool results go back as a user message whose content is the array of tool_result
            // blocks.
            messages.Add(new { role = "user", content = JArray.FromObject(toolResults) });
        }
    }

    /// <summary>
    /// Only the endpoint and key come from the caller's Model here. The 50-token cap leaves room
    /// for a short label.
    /// </summary>
    public override async Task<SqlQueryClassification> ClassifySqlAsync(Model model, string sql)
    {
        var requestBody = new
        {
            model = lowCostModel,
            max_tokens = 50,
            messages = new[]
            {
                new { role = "user", content = BuildClassifySqlPrompt(sql) }
            }
        };

        var request = new HttpRequestMessage(HttpMethod.Post, model.Endpoint);
        request.Headers.Add("x-api-key", model.ApiKey);
        request.Headers.Add("anthropic-version", "2023-06-01");
        request.Content = new StringContent(
            JsonConvert.SerializeObject(requestBody, Formatting.None),
            System.Text.Encoding.UTF8, "application/json"
        );

        var httpResponse = await httpClient.SendAsync(request);
        var rawBody = await httpResponse.Content.ReadAsStringAsync();

        if (!httpResponse.IsSuccessStatusCode)
            throw new HttpRequestException($"Anthropic API error: {rawBody}");

        var response = JsonConvert.DeserializeObject<ClaudeResponse>(rawBody, JsonSettings)!;
        // Only the first content block is read, then trimmed and lower-cased, so " Mixed\n" maps
        // to Mixed. Any other text, such as a sentence around the label, becomes Unknown.
        var text = response.Content[0].Text!.Trim().ToLower();

        return text switch
        {
            "tables_only" => SqlQueryClassification.TablesOnly,
            "inline_only" => SqlQueryClassification.InlineOnly,
            "mixed" => SqlQueryClassification.Mixed,
            _ => SqlQueryClassification.Unknown
        };
    }

    /// <summary>
    /// Same request shape as classification but with a 2048-token cap. The first block's text is
    /// handed to ParseSqlExplanation.
    /// </summary>
    public override async Task<SqlExplanation> ExplainSqlAsync(Model model, string sql)
    {
        var requestBody = new
        {
            model = lowCostModel,
            max_tokens = 2048,
            messages = new[]
            {
                new { role = "user", content = BuildExplainSqlPrompt(sql) }
            }
        };

        var request = new HttpRequestMessage(HttpMethod.Post, model.Endpoint);
        request.Headers.Add("x-api-key", model.ApiKey);
        request.Headers.Add("anthropic-version", "2023-06-01");
        request.Content = new StringContent(
            JsonConvert.SerializeObject(requestBody, Formatting.None),
            System.Text.Encoding.UTF8, "application/json"
        );

        var httpResponse = await httpClient.SendAsync(request);
        var rawBody = await httpResponse.Content.ReadAsStringAsync();

        if (!httpResponse.IsSuccessStatusCode)
            throw new HttpRequestException($"Anthropic API error: {rawBody}");

        var response = JsonConvert.DeserializeObject<ClaudeResponse>(rawBody, JsonSettings)!;

        return ParseSqlExplanation(response.Content[0].Text!);
    }

    /// <summary>
    /// Tool schemas sent with every chat round. The names must match the ones ChatAsync dispatches
    /// on, and the sql and title keys match what it reads from block.Input.
    /// </summary>
    private static JArray BuildToolDefinitions()
    {
        // The cache_control marker on show_chart, the last tool, lets the whole tool list be
        // cached as part of the prompt prefix.
        return JArray.FromObject(new object[]
        {
            new
            {
                // The required title is passed on to ExecuteQueryToolAsync together with the SQL.
                name = "query_database",
                description = "Run a read-only SQL SELECT query on the database and return results as JSON",
                input_schema = new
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
                name = "show_chart",
                cache_control = new { type = "ephemeral" },
                description = "Execute a SQL query and display the results as a chart. For pie/donut, x_axis.field is the slice label field and use one series with the value field. For stacked_bar/stacked_area, each series stacks on top of the previous. For horizontal_bar, use when category labels are long. For bubble, use three numeric fields: x_axis.field, series y_field, and series z_field (controls bubble size).",
                input_schema = new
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
    /// Content is treated as non-null after deserialization, and the classify and explain calls
    /// also index its first element.
    /// </summary>
    private class ClaudeResponse
    {
        public string? StopReason { get; set; }
        public List<ClaudeContentBlock> Content { get; set; } = null!;
    }

    /// <summary>
    /// One shape covers both block kinds read here: text blocks fill Text, and tool_use blocks fill
    /// Id, Name and Input.
    /// </summary>
    private class ClaudeContentBlock
    {
        public string? Type { get; set; }
        public string? Text { get; set; }
        public string? Id { get; set; }
        public string? Name { get; set; }
        /// <summary>
        /// Kept as a raw JToken so keys can be read by name and the whole object can be handed to
        /// BuildChartBubbleAsync.
        /// </summary>
        public JToken? Input { get; set; }
    }
}
