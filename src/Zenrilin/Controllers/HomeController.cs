/*
 * Serves the main page, an error page and a JavaScript start-up script. InitJS writes feature
 * flags and hosting settings onto the Features.Instance object, serializes it to JSON, and passes
 * it to the InitJS view through ViewData. It also passes the product name, URL prefixes, the
 * escaped host data folder and the build number.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Zenrilin.Models;

namespace Zenrilin.Controllers;

public class HomeController(IConfiguration config, ILogger<HomeController> logger) : Controller
{
    [AllowAnonymous]
    public IActionResult Index()
    {
        return View();
    }

    /// <summary>
    /// Clients and proxies may cache the script for up to an hour, so changed settings can take
    /// that long to reach them.
    /// </summary>
    [AllowAnonymous]
    [ResponseCache(Duration = 3600)]
    public IActionResult InitJS()
    {
        var features = Features.Instance;

        // Mercury is switched on by the MERCURY environment variable
        var mercury = Environment.GetEnvironmentVariable("MERCURY");
        // Any value, even an empty one, turns the flag on; this code never sets it back to false.
        if(mercury != null){
            features.Mercury = true;
        }

        // Get the hosting flags from the settings
        features.IsSelfHosted = ApplicationSettings.IsSelfHosted;
        features.Containerized = ApplicationSettings.RunningInContainer; 
        features.IsReportr = ApplicationSettings.IsReportr;
        string? hostDataFolder = ApplicationSettings.HostDataFolder;
        // Backslashes are doubled, so C:\data becomes C:\\data, escaping them for the JavaScript
        // output; a null folder becomes an empty string.
        string hostDataFolderEscaped = hostDataFolder == null ? "" : hostDataFolder.Replace("\\","\\\\");

        ViewData["ProductName"] = config["Settings:ProductName"];
        ViewData["Features"] = Newtonsoft.Json.JsonConvert.SerializeObject(features, SpecificationSerializer.serializerSettings);

        ViewData["BackgroundImageUrlPrefix"] = ApplicationSettings.BackgroundImageUrlPrefix;
        ViewData["ProfilePicUrlPrefix"] = ApplicationSettings.ProfilePicUrlPrefix;

        ViewData["HostDataFolder"] = hostDataFolderEscaped;

        // This extra property helps the client understand which version it's talking to
        ViewData["BuildNumber"] = BuildNumber.Value;

        // Marks the rendered view as script rather than HTML.
        Response.ContentType = "application/javascript";

        return View("InitJS");
    }

    [AllowAnonymous]
    [ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
    public IActionResult Error()
    {
        // Uses the current Activity id and falls back to the request's trace identifier when there
        // is no activity.
        return View(new ErrorViewModel { RequestId = System.Diagnostics.Activity.Current?.Id ?? HttpContext.TraceIdentifier });
    }
}
