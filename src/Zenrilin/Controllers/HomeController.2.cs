/*
 * Serves the main page, the error page and a generated JavaScript bootstrap. InitJS sets feature
 * flags from environment variables and settings, puts them with other client settings into
 * ViewData, and renders the InitJS view with a JavaScript content type.
 */
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Zenrilin.Models;
using System.Diagnostics;

namespace Zenrilin.Controllers;

public class HomeController : Controller
{
    private readonly ILogger<HomeController> logger;
    private readonly IConfiguration config;

    public HomeController(IConfiguration config, ILogger<HomeController> logger)
    {
        this.config = config;
        this.logger = logger;
    }

    public IActionResult Index()
    {
        return View();
    }

    /// <summary>
    /// Cached for 3600 seconds, so clients that honor the cache header may see changed flags or
    /// environment only after up to an hour.
    /// </summary>
    [ResponseCache(Duration = 3600)]
    public IActionResult InitJS()
    {
        // Flags are written onto the object returned by Features.Instance. Mercury is only ever
        // set to true here, never cleared.
        var features = Features.Instance;
        if (Environment.GetEnvironmentVariable("MERCURY") != null)
            features.Mercury = true;

        features.IsSelfHosted = ApplicationSettings.IsSelfHosted;
        features.Containerized = Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER") == "true";
        var hostDataDir = Environment.GetEnvironmentVariable("VDB_DATA_DIR");
        // Backslashes are doubled, so C:\data becomes C:\\data, as needed to write a Windows path
        // inside a quoted JavaScript string. An unset variable gives an empty string.
        var hostDataFolder = hostDataDir == null ? "" : hostDataDir.Replace("\\", "\\\\");
        ViewData["AppName"] = config["Settings:AppName"];
        ViewData["Features"] = JsonConvert.SerializeObject(features, SpecificationSerializer.serializerSettings);
        ViewData["BackgroundImageUrlPrefix"] = ApplicationSettings.BackgroundImageUrlPrefix;
        ViewData["ProfilePicUrlPrefix"] = ApplicationSettings.ProfilePicUrlPrefix;
        ViewData["HostDataFolder"] = hostDataFolder;
        ViewData["BuildNumber"] = BuildNumber.Value;
        this.Response.ContentType = "application/javascript";
        return View("InitJS");
    }

    [ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
    public IActionResult Error()
    {
        // Uses the id of the current Activity when there is one, and otherwise the request's trace
        // identifier.
        return View(new ErrorViewModel {
            RequestId = Activity.Current?.Id ?? HttpContext.TraceIdentifier
        });
    }
}
