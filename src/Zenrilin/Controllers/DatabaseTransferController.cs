/*
 * Serves the anonymous page that finishes a database transfer: the tag from the request is handed
 * to ClaimableDatabase.CompleteTransfer and the outcome is rendered as a view rather than an API
 * result.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Zenrilin.Extensions;
using Zenrilin.Models;
using Microsoft.VisualBasic;

namespace Zenrilin.Controllers
{
    public class DatabaseTransferController : Controller
    {
        private readonly IStorage storage;
        private readonly ILogger<FormController> logger;

        public DatabaseTransferController(IStorage storage, ILogger<FormController> logger)
        {
            this.storage = storage;
            this.logger = logger;
        }

        /// <summary>
        /// No sign-in is required, so the email used in the logs comes from the tag, not from
        /// claims.
        /// </summary>
        [AllowAnonymous]
        public async Task<IActionResult> Index(string tag)
        {
            var userEmail = Zenrilin.Models.ClaimableDatabase.ExtractUserEmailFromTag(tag);
            logger.LogInformation("[{Operation}] {UserEmail} successfully transferred a database",
                "DatabaseTransfer", userEmail);

            try
            {
                await ClaimableDatabase.CompleteTransfer(storage, tag);
                return View();
            }
            catch (System.Exception ex)
            {
                logger.LogError(ex, "[{Operation}] Failed to complete database transfer for {UserEmail}",
                    "DatabaseTransfer", userEmail);

                // Any failure renders the shared Error view with a fixed heading and the exception
                // message.
                var errorModel = new ErrorViewModel
                {
                    Heading = "An error occurred when processing the database transfer.",
                    Message = ex.Message
                };
                return View("Error", errorModel);
            }
        }
    }
}
