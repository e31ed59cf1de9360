/*
 * Runs chat, SQL classification and SQL explanation against an OpenAI-style chat-completions
 * endpoint. Each call POSTs JSON with the model name and a bearer API key, throws on a non-success
 * status, and reads the first choice. ChatAsync loops: it sends the growing message list plus two
 * tool definitions, shows any reply text as a bubble, runs the requested tools against the
 * connection, appends their results, and asks again. The loop ends when the model stops or asks
 * for no tools. ClassifySqlAsync and ExplainSqlAsync are single requests whose reply text is
 * mapped to a result.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Zenrilin.Specification;

namespace Zenrilin.Models.DatabaseChat
{
    /// <summary>
    /// The logger is handed straight to the base provider; requests use the base's httpClient and
    /// JsonSettings.
    /// </summary>
    public class OpenAiChatProviderV1(ILogger logger) : AiChatProvider(logger)
    {
        /// <summary>
        /// Declares only the parts of a completion response that the methods here read; instances
        /// come from deserializing with JsonSettings.
        /// </summary>
        private class OpenAiResponse
        {
            public List<OpenAiChoice> Choices { get; set; }
        }

        private class OpenAiChoice
        {
            public string FinishReason { get; set; }
            public OpenAiMessage Message { get; set; }
        }

        private class OpenAiMessage
        {
            public string Content { get; set; }
            /// <summary>
            /// Null and an empty list are both treated by ChatAsync as "no tools requested".
            /// </summary>
            public List<OpenAiToolCall>? ToolCalls { get; set; }
        }

        private class OpenAiToolCall
        {
            /// <summary>
            /// Sent back as tool_call_id so the model can pair each tool result with its call.
            /// </summary>
            public string Id { get; set; }
            public OpenAiFunction Function { get; set; }
        }

        private class OpenAiFunction
        {
            public string Name { get; set; }
            /// <summary>
            /// Holds the arguments as a JSON-encoded string, so ChatAsync parses it again with
            /// JToken.Parse.
            /// </summary>
            public string Arguments { get; set; }
        }

        /// <summary>
        /// Only text replies and tool output reach the user, through bubbles; the method returns
        /// nothing.
        /// </summary>
        public override async Task ChatAsync(Model model, string systemPrompt,
            List<ChatHistoryMessage> history, string userMessage, Connection connection, ChatBubbleSink bubbles)
        {
            // Order is system prompt, then prior turns in history order, then the new user
            // message; each history Role is passed through unchanged.
            var messages = new List<object>
            {
                new { role = "system", content = systemPrompt },
            };

            foreach (var msg in history)
            {
                messages.Add(new { role = msg.Role, content = msg.Text });
            }

            messages.Add(new { role = "user", content = userMessage });

            // Built once and sent unchanged on every round of the loop.
            var tools = BuildToolDefinitions();

            // One round per request. For example, a first reply calling query_database adds an
            // assistant entry and one tool entry; a second reply with text and finish "stop" adds
            // a bubble and exits.
            while (true)
            {
                // Rebuilt each round because messages grows. The list mixes anonymous objects and
                // cloned JTokens, and JArray.FromObject turns both into JSON.
                var rawMessages = JArray.FromObject(messages);

                var requestBody = new
                {
                    model = model.ModelName,
                    messages = rawMessages,
                    tools = tools
                };

                var request = new HttpRequestMessage(HttpMethod.Post, model.Endpoint);
                request.Headers.Add("Authorization", $"Bearer {model.ApiKey}");
                request.Content = new StringContent(
                    JsonConvert.SerializeObject(requestBody),
                    System.Text.Encoding.UTF8,
                    "application/json"
                );

                var httpResponse = await httpClient.SendAsync(request);
                var responseJson = await httpResponse.Content.ReadAsStringAsync();

                if (!httpResponse.IsSuccessStatusCode)
                {
                    // The raw response body is put into the message so the API's error text is
                    // kept.
                    throw new HttpRequestException($"OpenAI API error: {responseJson}");
                }

                var response = JsonConvert.DeserializeObject<OpenAiResponse>(responseJson, JsonSettings)!;
                // The same body is parsed twice: the typed object drives the logic, and the raw
                // token lets the assistant message be sent back as received, tool_calls included.
                var fullResponse = JToken.Parse(responseJson);

                var choice = response.Choices[0];
                var messageJson = fullResponse["choices"]![0]!["message"]!;
                // DeepClone gives an independent copy of the message token, so the next request
                // repeats the assistant turn exactly.
                messages.Add(messageJson.DeepClone());

                if (!string.IsNullOrWhiteSpace(choice.Message.Content))
                {
                    await bubbles.AddAsync(new ChatBubble
                    {
                        Type = BubbleType.Text,
                        Content = choice.Message.Content
                    });
                }

                // This check comes after the text bubble, so any partial text is already shown
                // when the exception is thrown.
                if (choice.FinishReason == "length")
                {
                    throw new InvalidOperationException("AI response was truncated because it exceeded the max_tokens limit.");
                }

                // A "stop" finish ends the loop even if tool calls are present, and those calls
                // are not run.
                if (choice.FinishReason == "stop" || choice.Message.ToolCalls == null || choice.Message.ToolCalls.Count == 0)
                {
                    break;
                }

                foreach (var toolCall in choice.Message.ToolCalls)
                {
                    // Arguments not valid JSON make Newtonsoft throw here, which ends the whole
                    // chat.
                    var args = JToken.Parse(toolCall.Function.Arguments);
                    string toolResult;

                    if (toolCall.Function.Name == "query_database")
                    {
                        var sql = args["sql"]!.Value<string>()!;
                        // Title is optional here even though the schema requires it; a missing
                        // title gives null.
                        var title = args["title"]?.Value<string>();
                        toolResult = await ExecuteQueryToolAsync(connection, sql, title, bubbles);
                    }
                    else if (toolCall.Function.Name == "show_chart")
                    {
                        // The full argument object is passed on, so chart fields are read by
                        // BuildChartBubbleAsync.
                        toolResult = await BuildChartBubbleAsync(args, connection, bubbles);
                    }
                    else
                    {
                        // An unknown tool name is reported back to the model as the result rather
                        // than thrown, so the conversation goes on.
                        toolResult = $"Unknown tool: {toolCall.Function.Name}";
                    }

                    // One tool message per call, in call order, all appended before the next
                    // request is sent.
                    messages.Add(new
                    {
                        role = "tool",
                        tool_call_id = toolCall.Id,
                        content = toolResult
                    });
                }
            }
        }

        /// <summary>
        /// Asks the model to label the SQL with one word and maps it to an enum.
        /// </summary>
        public override async Task<SqlQueryClassification> ClassifySqlAsync(Model model, string sql)
        {
            var body = new
            {
                model = model.ModelName,
                max_tokens = 50,
                messages = new[]
                {
                    new { role = "user", content = BuildClassifySqlPrompt(sql) }
                }
            };

            var request = new HttpRequestMessage(HttpMethod.Post, model.Endpoint);
            request.Headers.Add("Authorization", $"Bearer {model.ApiKey}");
            request.Content = new StringContent(
                JsonConvert.SerializeObject(body),
                System.Text.Encoding.UTF8,
                "application/json"
            );

            var httpResponse = await httpClient.SendAsync(request);
            var responseJson = await httpResponse.Content.ReadAsStringAsync();

            if (!httpResponse.IsSuccessStatusCode)
            {
                throw new HttpRequestException($"OpenAI API error: {responseJson}");
            }

            var response = JsonConvert.DeserializeObject<OpenAiResponse>(responseJson, JsonSettings)!;
            // Trimming and lower-casing make a reply such as " Mixed\n" become "mixed", which maps
            // to Mixed.
            var text = response.Choices[0].Message.Content.Trim().ToLower();

            return text switch
            {
                "tables_only" => SqlQueryClassification.TablesOnly,
                "inline_only" => SqlQueryClassification.InlineOnly,
                "mixed"       => SqlQueryClassification.Mixed,
                _             => SqlQueryClassification.Unknown,
            };
        }

        /// <summary>
        /// Requests a JSON explanation of the SQL and hands the reply text to the base parser.
        /// </summary>
        public override async Task<SqlExplanation> ExplainSqlAsync(Model model, string sql)
        {
            var body = new
            {
                model = model.ModelName,
                max_tokens = 1024,
                response_format = new { type = "json_object" },
                messages = new[]
                {
                    new { role = "user", content = BuildExplainSqlPrompt(sql) }
                }
            };

            var request = new HttpRequestMessage(HttpMethod.Post, model.Endpoint);
            request.Headers.Add("Authorization", $"Bearer {model.ApiKey}");
            request.Content = new StringContent(
                JsonConvert.SerializeObject(body),
                System.Text.Encoding.UTF8,
                "application/json"
            );

            var httpResponse = await httpClient.SendAsync(request);
            var responseJson = await httpResponse.Content.ReadAsStringAsync();

            if (!httpResponse.IsSuccessStatusCode)
            {
                throw new HttpRequestException($"OpenAI API error: {responseJson}");
            }

            var response = JsonConvert.DeserializeObject<OpenAiResponse>(responseJson, JsonSettings)!;
            return ParseSqlExplanation(response.Choices[0].Message.Content);
        }

        /// <summary>
        /// Builds the JSON-schema function list sent with every ChatAsync request; the names here
        /// must match the names dispatched in ChatAsync's tool loop.
        /// </summary>
        private static JArray BuildToolDefinitions()
        {
            return JArray.FromObject(new object[]
            {
                new
                {
                    // Each entry uses the chat-completions tool shape: type "function" plus name,
                    // description and a JSON-schema parameters object.
                    type = "function",
                    function = new
                    {
                        name = "query_database",
                        description = "Run a read-only SQL SELECT query on the database and return results as JSON",
                        parameters = new
                        {
                            type = "object",
                            properties = new
                            {
                                sql = new { type = "string", description = "The SELECT SQL query to execute" },
                                title = new { type = "string", description = "Short plain-English title describing what this query retrieves, e.g. \"Total sales by region\"" },
                            },
                            required = new[] { "sql", "title" }
                        }
                    }
                },
                new
                {
                    type = "function",
                    function = new
                    {
                        name = "show_chart",
                        description = "Execute a SQL query and display the results as a chart. For pie/donut, x_axis.field is the slice label field and use one series with the value field. For stacked_bar/stacked_area, each series stacks on top of the previous. For horizontal_bar, use when category labels are long. For bubble, use three numeric fields: x_axis.field, series y_field, and series z_field (controls bubble size).",
                        parameters = new
                        {
                            type = "object",
                            properties = new
                            {
                                sql = new { type = "string", description = "The SELECT SQL query to execute for chart data" },
                                chart_type = new JObject
                                {
                                    ["type"] = "string",
                                    ["enum"] = new JArray { "bar", "stacked_bar", "horizontal_bar", "line", "area", "stacked_area", "scatter", "bubble", "pie", "donut" }
                                },
                                title = new { type = "string" },
                                x_axis = new
                                {
                                    type = "object",
                                    properties = new
                                    {
                                        field = new { type = "string" },
                                        title = new { type = "string" }
                                    },
                                    required = new[] { "field" }
                                },
                                y_axis = new
                                {
                                    type = "object",
                                    properties = new { title = new { type = "string" } }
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
                }
            });
        }
    }
}
