using Microsoft.AspNetCore.Mvc.Testing;

namespace Zenrilin.Tests;

/// <summary>
/// Starts the program through its own Program.cs, with the settings test.sh exports.
/// </summary>
public class ZenrilinFactory : WebApplicationFactory<Program>
{
}
