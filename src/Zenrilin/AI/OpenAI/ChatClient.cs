/*
 * Sends a list of role-tagged chat messages to the OpenAI chat completions endpoint and returns
 * the parsed reply. GetChatCompletions reads the key from ApplicationSettings and puts the model,
 * the messages and the output cap into a request object. It serializes that object with
 * Newtonsoft.Json, posts it through AjaxUtils and deserializes the response. The message and
 * response classes use the JSON field names directly as property names.
 */
namespace Zenrilin.AI.OpenAI;

public class ChatClient
{
	/// <summary>
	/// Built once when the class is first used, so a later change to the configured base URL is not
	/// picked up.
	/// </summary>
	static readonly string Endpoint = ApplicationSettings.OpenAIUrl + "/v1/chat/completions";
	static readonly string Model = "gpt-4o";
	/// <summary>
	/// Sent as max_tokens, which limits the length of the generated reply, not the length of the
	/// input.
	/// </summary>
	private const int MaxOutputTokens = 8192;

	public static async Task<ChatCompletionResponse> GetChatCompletions(List<ChatMessage> messages)
	{
		string openAIKey = ApplicationSettings.OpenAIKey;
		if (string.IsNullOrEmpty(openAIKey))
		{
            throw new ApplicationException("Environment variable " + ApplicationSettings.OpenAIKeyVariable + " is not set. AI not available.");
		}
		
		var authHeader = new Dictionary<string, string> {
			{ "Authorization", "Bearer " + openAIKey }
		};

		var requestData = new ChatCompletionRequest
		                  {
			                  model = Model,
			                  messages = messages,
			                  max_tokens = MaxOutputTokens
		                  };

		var requestDataJson = Newtonsoft.Json.JsonConvert.SerializeObject(requestData);
		var responseJson = await Zenrilin.Models.AjaxUtils.AjaxCreateOrModify(Zenrilin.Models.AjaxMethod.POST, Endpoint, requestDataJson, authHeader);

		var chatResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<ChatCompletionResponse>(responseJson);
		return chatResponse;
	}
}

public class ChatCompletionChoice
{
	public int index { get; set; }
	public string finish_reason { get; set; }
	public ChatMessage message { get; set; }
}

class ChatCompletionRequest
{
	public string model { get; set; }
	public List<ChatMessage> messages { get; set; }
	public int max_tokens { get; set; }
}

public class ChatCompletionResponse
{
	public string id { get; set; }
	/// <summary>
	/// Maps the JSON key "object" onto obj, since object is a C# keyword.
	/// </summary>
	[Newtonsoft.Json.JsonProperty("object")]
	public string obj { get; set; }
	public int created { get; set; }
	public string model { get; set; }
	public List<ChatCompletionChoice> choices { get; set; }
}

public class ChatMessage
{
	// role is "system" "assistant" or "user"
	public string role { get; set; }
	public string content { get; set; }
}

public class SystemChatMessage : ChatMessage
{
	public SystemChatMessage(string content)
	{
		this.role = "system";
		this.content = content;
	}
}

public class UserChatMessage : ChatMessage
{
	public UserChatMessage(string content)
	{
		this.role = "user";
		this.content = content;
	}
}
