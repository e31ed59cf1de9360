/*
 * Shapes for deserializing a chat completion reply, plus two message subtypes that fix the role
 * string so callers supply only the text.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Zenrilin.AI.OpenAI
{
    public class ChatCompletionResponse
    {
        public string id { get; set; }
        /// <summary>
        /// The JSON field is named object, which is a C# keyword, so it is mapped onto obj.
        /// </summary>
        [JsonProperty("object")]
        public string obj { get; set; }
        public int created { get; set; }
        public string model { get; set; }
        public List<ChatCompletionChoice> choices { get; set; }
    }

    public class ChatCompletionChoice
    {
        public int index { get; set; }
        public string finish_reason { get; set; }
        /// <summary>
        /// Each choice carries the reply as a ChatMessage, the same type used for outgoing
        /// messages.
        /// </summary>
        public ChatMessage message { get; set; }
    }

    public class ChatMessage
    {
        public string role { get; set; }
        public string content { get; set; }
    }

    public class SystemChatMessage : ChatMessage
    {
        /// <summary>
        /// Sets role to system; UserChatMessage below does the same with user.
        /// </summary>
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
}
