/*
 * Lists and clears the caller's background jobs for an app, kept in the distributed cache through
 * JobUtils. Both actions resolve the user with UserUtils.GetLoggedInUser, return 401 when no user
 * is found, and pass the user id with appId so that jobs are addressed per app and per user.
 * Errors become 400.
 */
using Zenrilin.Models;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using Microsoft.Extensions.Caching.Distributed;
using System.Security.Claims;

namespace Zenrilin.Controllers;

[Route("api/[controller]")]
[ApiController]
public class JobsController : Controller
{
    private readonly CacheWrapper cache;
    private readonly ILogger<JobsController> logger;
    private string UserEmail
    {
        get { return this.User.FindFirstValue(ClaimTypes.Email); }
    }

    public JobsController(IDistributedCache distributedCache, ILogger<JobsController> logger)
    {
        // A new CacheWrapper over the injected distributed cache is created for each controller
        // instance.
        this.cache = new CacheWrapper(distributedCache);
        this.logger = logger;
    }

    [HttpGet("[action]")]
    [ProducesResponseType(typeof(List<Job>), 200)]
    public async Task<ActionResult> GetJobs(string appId)
    {
        try
        {
            var loggedInUser = UserUtils.GetLoggedInUser(this.HttpContext);
            if (loggedInUser == null)
                return this.Unauthorized();

            var userId = loggedInUser.UserId;
            // appId comes from the query string, and the user id from the logged-in user rather
            // than from the request.
            var jobs = await JobUtils.GetJobs(appId, userId, this.cache);
            return this.Ok(jobs);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(GetJobs), UserEmail, appId);
            return this.BadRequest(new ErrorResult(ex));
        }
    }

    [HttpGet("[action]")]
    public ActionResult ClearJob(string appId, string jobId)
    {
            // Logged before the user check, so attempts without a logged-in user are also
            // recorded, with a null email.
            logger.LogInformation("[{Operation}] {UserEmail} cleared job in app {AppId}", nameof(ClearJob), UserEmail, appId);
        try
        {
            var loggedInUser = UserUtils.GetLoggedInUser(this.HttpContext);
            if (loggedInUser == null)
                return this.Unauthorized();

            var userId = loggedInUser.UserId;
            // The job is identified by app, user and job id together, so one user's call is
            // addressed only to that user's entries.
            JobUtils.DeleteJob(appId, userId, jobId, this.cache);
            return this.Ok();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(ClearJob), UserEmail, appId);
            return this.BadRequest(new ErrorResult(ex));
        }
    }
}
