namespace Zenrilin.Models;

/// <summary>
/// The body of a GET answered by AjaxUtils.AjaxGetBytes, with the content type the server gave.
/// </summary>
public record FetchedData(string ContentType, byte[] Data);
