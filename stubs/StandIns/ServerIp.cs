// Stand-in for the server-IP echo service: answers with the address the request came from.
public static class ServerIp
{
    public static void Map(WebApplication app)
    {
        app.MapGet("/ip", (HttpContext context) => context.Connection.RemoteIpAddress?.MapToIPv4().ToString() ?? "");
    }
}
