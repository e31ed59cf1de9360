/*
 * Sets up self-hosted installations for the signed-in user. CreateHost generates a host id, API
 * key, token secret and encryption key, records the host and its owner in artifact storage, and
 * caches the variables as JSON under a key built from the user's email. DownloadScript and
 * GetDeploymentScripts read that cache entry back, require the requested host id to match it, and
 * render deployment scripts with Docker image tags from GetCurrentTag. CreateHost therefore has to
 * run first, and the scripts can be fetched only while the cache entry lives.
 */
using Microsoft.AspNetCore.Mvc;
using Zenrilin.Models;
using Zenrilin.DataProviders;
using Zenrilin.Specification;
using Zenrilin.Storage;
using Zenrilin.Auth;
using Zenrilin.Server;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Caching.Distributed;
using System.Text;
using Newtonsoft.Json;
using System.Security.Claims;

namespace Zenrilin.Controllers;

[Route("api/[controller]")]
[ApiController]
public class HostSetupController : Controller
{
    private readonly CacheWrapper cache;
    private readonly ILogger<FormController> logger;
    private readonly IArtifactStorage artifactStorage;

    private string UserEmail
    {
        get { return this.User.FindFirstValue(ClaimTypes.Email); }
    }

    /// <summary>
    /// Image tag used when the current tag cannot be found or the lookup throws.
    /// </summary>
    private readonly string DefaultImageTag = "v250";

    public HostSetupController(IArtifactStorage artifactStorage, IDistributedCache distributedCache, ILogger<FormController> logger)
    {
        this.logger = logger;
        this.artifactStorage = artifactStorage;
        cache = new CacheWrapper(distributedCache);
    }

    [HttpGet("[action]")]
    public async Task<ActionResult> DownloadScript(string hostId, string scriptType)
    {
        try
        {
            var userEmail = this.UserEmail;
            // A missing email claim gives 401, since the cached variables are keyed by email.
            if (userEmail == null)
                return this.Unauthorized();

            logger.LogInformation("[{Operation}] {UserEmail} downloaded {ScriptType} script for host {HostId}", nameof(DownloadScript), userEmail, scriptType, hostId);
            var variablesJson = await cache.Get(MakeVariablesKey(userEmail));
            if (variablesJson == null)
                return this.NotFound();

            var variables = JsonConvert.DeserializeObject<SelfHostVariables>(variablesJson);
            // The requested host must be the one cached for this user; otherwise the result is
            // 404.
            if (variables.HostId != hostId)
                return this.NotFound();

            var x64ImageTag = await GetCurrentTag(false);
            var armImageTag = await GetCurrentTag(true);

            string scriptText;
            string fileName;
            // Any unrecognized scriptType, including null, falls through to the cloud script. The
            // plain Windows script takes no image tags.
            if (scriptType == "bash-docker")
            {
                scriptText = SelfHostScriptTemplate.BuildBashDockerScript(userEmail, variables, x64ImageTag, armImageTag);
                fileName = "zentetia.sh";
            }
            else if (scriptType == "windows-docker")
            {
                scriptText = SelfHostScriptTemplate.BuildWindowsDockerScript(userEmail, variables, x64ImageTag, armImageTag);
                fileName = "zentetia.cmd.txt";
            }
            else if (scriptType == "windows")
            {
                scriptText = SelfHostScriptTemplate.BuildWindowsScript(userEmail, variables);
                fileName = "zentetia.cmd.txt";
            }
            else
            {
                scriptText = SelfHostScriptTemplate.BuildCloudScript(userEmail, variables, x64ImageTag);
                fileName = "zentetia.txt";
            }

            // The script is sent as a UTF-8 plain-text file download under the chosen name.
            byte[] bytes = Encoding.UTF8.GetBytes(scriptText);
            return this.File(bytes, "text/plain", fileName);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(DownloadScript), UserEmail, hostId);
            return this.StatusCode(500, new ErrorResult(ex));
        }
    }

    [HttpPost("[action]")]
    [ProducesResponseType(typeof(DeploymentScripts), 200)]
    public async Task<ActionResult> GetDeploymentScripts(string hostId)
    {
        try
        {
            var userEmail = this.User.FindFirstValue(ClaimTypes.Email);
            if (userEmail == null)
                return this.Unauthorized();

            logger.LogInformation("[{Operation}] {UserEmail} retrieved scripts for host {HostId}", nameof(GetDeploymentScripts), userEmail, hostId);
            var variablesJson = await cache.Get(MakeVariablesKey(userEmail));
            if (variablesJson == null)
                return this.NotFound();

            var variables = JsonConvert.DeserializeObject<SelfHostVariables>(variablesJson);
            if (variables.HostId != hostId)
                return this.NotFound();

            var x64ImageTag = await GetCurrentTag(false);
            var armImageTag = await GetCurrentTag(true);
            // Builds all four script variants in one response, with the same inputs DownloadScript
            // uses.
            var scripts = new DeploymentScripts
            {
                BashDockerScript = SelfHostScriptTemplate.BuildBashDockerScript(userEmail, variables, x64ImageTag, armImageTag),
                WindowsDockerScript = SelfHostScriptTemplate.BuildWindowsDockerScript(userEmail, variables, x64ImageTag, armImageTag),
                WindowsScript = SelfHostScriptTemplate.BuildWindowsScript(userEmail, variables),
                CloudScript = SelfHostScriptTemplate.BuildCloudScript(userEmail, variables, x64ImageTag),
            };

            return this.Ok(scripts);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{Operation}] failed for {UserEmail} for host {HostId}", nameof(GetDeploymentScripts), UserEmail, hostId);
            return this.StatusCode(500, new ErrorResult(ex));
        }
    }

    [HttpPost("[action]")]
    [ProducesResponseType(typeof(string), 200)]
    public async Task<ActionResult> CreateHost()
    {
        try
        {
            var userEmail = this.User.FindFirstValue(ClaimTypes.Email);
            if (userEmail == null)
                return this.Unauthorized();

            logger.LogInformation(
             "[{Operation}] {UserEmail} is creating a host",
             nameof(CreateHost), userEmail);

            // Hosts cannot be created from a self-hosted instance.
            if (ApplicationSettings.IsSelfHosted)
                return this.BadRequest();

            // While the user's variables are cached, they are reused, so repeated calls give the
            // same host id instead of creating another host.
            var variablesJson = await cache.Get(MakeVariablesKey(userEmail));
            if (variablesJson == null)
            {
                var variables = await CreateHostForUser(artifactStorage, userEmail);
                variablesJson = JsonConvert.SerializeObject(variables);
            }

            // Written back on every call, whether new or reused, with the 3600 lifetime argument.
            await cache.Set(MakeVariablesKey(userEmail), variablesJson, 3600);
            var cachedVariables = JsonConvert.DeserializeObject<SelfHostVariables>(variablesJson);
            // Only the host id is returned; the keys stay in the cache for the script endpoints.
            return this.Ok(cachedVariables.HostId);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{Operation}] failed for {UserEmail}", nameof(CreateHost), UserEmail);
            return this.StatusCode(500, new ErrorResult(ex));
        }
    }

    /// <summary>
    /// The host record stores only the hash of the API key, while the plain key stays in the
    /// returned variables. The host is created before its owner, so if the owner write fails the
    /// host record already exists.
    /// </summary>
    private static async Task<SelfHostVariables> CreateHostForUser(IArtifactStorage artifactStorage, string userEmail)
    {
        var variables = new SelfHostVariables
        {
            HostId = ApiKeyManager.GenerateHostId(),
            ApiKey = ApiKeyManager.GenerateApiKey(),
            TokenSecret = KeyUtils.GenerateRandomString(64),
            EncryptionKey = EncryptDecrypt.GenerateKeyString(),
        };

        var hashedKey = ApiKeyManager.HashApiKey(variables.ApiKey);
        var hostEntity = new HostEntity
        {
            HostId = variables.HostId,
            HashedKey = hashedKey,
            CreatedBy = userEmail,
        };
        await artifactStorage.CreateHost(hostEntity);

        var hostOwner = new HostOwnerEntity
        {
            HostId = variables.HostId,
            Owner = userEmail,
        };
        await artifactStorage.CreateHostOwner(hostOwner);
        return variables;
    }

    private async Task<string> GetCurrentTag(bool arm)
    {
        try
        {
            // One entry per architecture: the bool formats as "True" or "False", giving
            // "currentTag:True" for ARM and "currentTag:False" for x64.
            var key = $"currentTag:{arm}";
            var currentTag = await cache.Get(key);
            if (currentTag == null)
            {
                currentTag = await DockerHub.GetCurrentTag(arm);
                // A null result is not cached, so the next call asks again.
                if (currentTag == null)
                    return DefaultImageTag;

                // A found tag is kept for 3 * 60 * 60 = 10800 seconds.
                await cache.Set(key, currentTag, 3 * 60 * 60);
            }

            return currentTag;
        }
        catch { }

        return DefaultImageTag;
    }

    private static string MakeVariablesKey(string userEmail)
    {
        // One cache entry per user email, shared by CreateHost and both script endpoints.
        return "hostVariables:" + userEmail;
    }
}
