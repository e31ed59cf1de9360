/*
 * Body that ChatClient serializes: the model name and the conversation messages.
 */
using System.Collections.Generic;

namespace Zenrilin.AI.OpenAI
{
    class ChatCompletionRequest
    {
        public string model { get; set; }
        public List<ChatMessage> messages { get; set; }
    }
}
