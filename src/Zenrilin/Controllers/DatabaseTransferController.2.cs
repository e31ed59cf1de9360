/*
 * Completes a database transfer when the browser comes back with a tag, and renders an MVC view
 * instead of JSON. The user email is read from the tag first so it can be logged;
 * ClaimableDatabase.CompleteTransfer then does the work, and either the default view or the Error
 * view with the exception message is shown.
 */
#nullable enable
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Zenrilin.Models;

namespace Zenrilin.Controllers
{
    /// <summary>
    /// Derives from Controller rather than ControllerBase so it can return views.
    /// </summary>
    public class DatabaseTransferController : Controller
    {
        private readonly IStorage storage;
        private readonly ILogger<DatabaseTransferController> logger;

        public DatabaseTransferController(IStorage storage, ILogger<DatabaseTransferController> logger)
        {
            this.storage = storage;
            this.logger = logger;
        }

        public async Task<IActionResult> Index(string tag)
        {
            // Runs before the try, so a tag that fails to parse throws outside the handler and
            // never reaches the Error view.
            string userEmail = ClaimableDatabase.ExtractUserEmailFromTag(tag);

            // The success message is logged before CompleteTransfer runs, so it appears even when
            // the transfer then fails.
            logger.LogInformation("[{Operation}] {UserEmail} successfully transferred a database", "DatabaseTransfer", userEmail);

            try
            {
                await ClaimableDatabase.CompleteTransfer(storage, tag);

                return View();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] Failed to complete database transfer for {UserEmail}",
                    "DatabaseTransfer", userEmail);

                ErrorViewModel model = new ErrorViewModel()
                {
                    Heading = "An error occurred when processing the database transfer.",
                    Message = ex.Message,
                };
                return View("Error", model);
            }
        }
    }
}
