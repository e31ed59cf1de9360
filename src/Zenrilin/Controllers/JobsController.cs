/*
 * Serves an app's job list for the signed-in user and removes single jobs from it; both actions
 * require the Builder role. Each action resolves the caller from the request context and returns
 * 401 when none is found. Otherwise it passes the app id, the caller's user id and the cache
 * wrapper to JobUtils, so jobs are looked up per app and per user. Any exception is logged with
 * the caller's email and app id and turned into a 400 carrying an ErrorResult.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;

using Zenrilin.Models;


namespace Zenrilin.Controllers;

[Route("api/Apps/{appId}/[controller]")]
[ApiController]
public class JobsController : Controller
{
    private readonly CacheWrapper cache;
    private readonly ILogger<JobsController> logger;


    /// <summary>
    /// Reads the email claim on each access; FindFirstValue yields null when the claim is absent,
    /// so log entries then carry no email.
    /// </summary>
    private string UserEmail => User.FindFirstValue(ClaimTypes.Email);


    public JobsController(IDistributedCache distributedCache, ILogger<JobsController> logger)
    {
        // The injected distributed cache is wrapped once here, so every JobUtils call made by this
        // controller instance receives the same wrapper.
        cache = new CacheWrapper(distributedCache);
        this.logger = logger;
    } // JobsController()


    [HttpGet("[action]")]
    [ProducesResponseType(200, Type = typeof(List<Job>))]
    [Authorize(Roles = nameof(Role.Builder))]
    public async Task<ActionResult> GetJobs([FromRoute] string appId)
    {
        try
        {
            TokenPayload account = UserUtils.GetLoggedInUser(HttpContext);
            if (account is null)
                return Unauthorized();

            string userId = account.UserId;
            List<Job> jobs = await JobUtils.GetJobs(appId, userId, cache);

            return Ok(jobs);
        }
        catch (System.Exception ex)
        {
            logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(GetJobs), UserEmail, appId);
            return BadRequest(new ErrorResult(ex));
        }
    } // GetJobs()


    [HttpGet("[action]")]
    [Authorize(Roles = nameof(Role.Builder))]
    public ActionResult ClearJob([FromRoute] string appId, string jobId)
    {
        logger.LogInformation("[{Operation}] {UserEmail} cleared job in app {AppId}", nameof(ClearJob), UserEmail, appId);

        try
        {
            TokenPayload account = UserUtils.GetLoggedInUser(HttpContext);
            if (account is null)
                return Unauthorized();

            string userId = account.UserId;
            JobUtils.DeleteJob(appId, userId, jobId, cache);

            return Ok();
        }
        catch (System.Exception ex)
        {
            logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(ClearJob), UserEmail, appId);
            return BadRequest(new ErrorResult(ex));
        }
    } // ClearJob()

} // class JobsController
