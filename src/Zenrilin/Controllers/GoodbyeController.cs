using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Zenrilin.Controllers;

/// <summary>
/// The page AccountController sends the browser to once the user has signed out.
/// </summary>
public class GoodbyeController : Controller
{
    [AllowAnonymous]
    public IActionResult Index()
    {
        return View();
    }
}
