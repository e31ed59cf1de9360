using System.Net;

namespace Zenrilin.Models;

public static class HtmlUtils
{
    /// <summary>
    /// Encodes the text for HTML; with keepLineBreaks each line break becomes a br element.
    /// </summary>
    public static string PlainTextToHtml(string text, bool keepLineBreaks)
    {
        string html = WebUtility.HtmlEncode(text ?? "");
        return keepLineBreaks ? html.ReplaceLineEndings("<br />") : html;
    }
}
