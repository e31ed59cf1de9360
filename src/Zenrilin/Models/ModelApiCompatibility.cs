namespace Zenrilin.Models
{
  /// <summary>
  /// The API a chat model answers: OpenAI's Responses API, OpenAI-style Chat Completions (which
  /// many other services speak), or Anthropic's Messages API.
  /// </summary>
  public enum ModelApiCompatibility
  {
    OpenAI,
    OpenAIChatCompletions,
    Anthropic
  }
}
