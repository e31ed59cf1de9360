namespace Zenrilin.Models;

/// <summary>
/// The JSON body of a failed request: an optional code the client can act on and the message
/// shown to the user.
/// </summary>
public class ErrorResult
{
    public string? Code { get; set; }
    public string? Error { get; set; }

    public ErrorResult()
    {
    }

    public ErrorResult(string error)
    {
        this.Error = error;
    }

    public ErrorResult(string code, string error)
    {
        this.Code = code;
        this.Error = error;
    }

    public ErrorResult(Exception exception) : this(exception.Message)
    {
    }
}
