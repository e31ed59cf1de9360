/*
 * Sends a list of chat messages to the OpenAI chat completions endpoint with one fixed model and
 * returns the parsed reply. It fails before any network call when no API key is configured.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zenrilin.AI.OpenAI
{
    public class ChatClient
    {
        static string Endpoint = @"https://api.openai.com/v1/chat/completions";
        static string Model = "gpt-4o";

        public static async Task<ChatCompletionResponse> GetChatCompletions(List<ChatMessage> messages)
        {
            string? key = ApplicationSettings.OpenAIKey;
            // A null or empty key throws here, so no request is ever sent without a bearer token.
            if (string.IsNullOrEmpty(key))
            {
                throw new System.ApplicationException("Environment variable " + ApplicationSettings.OpenAIKeyVariable + " is not set. AI not available.");
            }

            var header = new Dictionary<string, string>() { { "Authorization", $"Bearer {key}" } };

            // The request JSON carries only the model and the messages, so every other option is
            // left to the service's defaults.
            var body = JsonConvert.SerializeObject(new ChatCompletionRequest { model = Model, messages = messages });

            var response = await Models.AjaxUtils.AjaxCreateOrModify(Models.AjaxMethod.POST, Endpoint, body, header);

            // The raw response text is parsed as it is, so its field names must match the
            // lower-case property names of ChatCompletionResponse.
            var chatCompletionResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<ChatCompletionResponse>(response);

            return chatCompletionResponse;
        }
    }  
}
