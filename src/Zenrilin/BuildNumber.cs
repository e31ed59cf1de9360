namespace Zenrilin;

/// <summary>
/// The build the server runs, sent to clients with InitJS and to the site message lookup. Set by
/// the build through the BuildNumber property (dotnet build -p:BuildNumber=N).
/// </summary>
public static class BuildNumber
{
    public static int Value { get; } = typeof(BuildNumber).Assembly.GetName().Version?.Revision is int revision and > 0 ? revision : 0;
}
