/*
 * Issues each signed-in user one pending self-host and serves the installer scripts for it.
 * CreateHost generates a host id, API key, token secret and encryption key, writes the host and
 * owner records to artifact storage, and caches these variables as JSON under the user's email for
 * 3600 s. DownloadScript and GetDeploymentScripts read that entry back and reject any host id
 * other than the cached one. They then fetch x64 and ARM image tags through a cache in front of
 * Docker Hub and fill the script templates, rebranding the result when IsReportr is set.
 * CreateHost must therefore run first, and the scripts stay available only while its cache entry
 * lives.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using System.Security.Claims;
using Zenrilin.Auth;
using Zenrilin.Models;

namespace Zenrilin.Controllers;

[Route("api/[controller]")]
[ApiController]
public class HostSetupController: Controller {

    /// <summary>
    /// Wraps the injected distributed cache, which holds both the per-user host variables and the
    /// image tags, so separate requests see the same entries.
    /// </summary>
    private readonly CacheWrapper cache;
    private readonly ILogger<FormController> logger;
    /// <summary>
    /// Null when none is registered; only CreateHostForUser uses it, and CreateHost reaches that
    /// only on a cache miss on a site that is not self-hosted.
    /// </summary>
    private readonly IArtifactStorage artifactStorage;
    /// <summary>
    /// Returned whenever the Docker Hub lookup yields no tag or throws.
    /// </summary>
    private readonly string DefaultImageTag = "v250";
    /// <summary>
    /// Null when the principal has no email claim; every action checks for that and answers 401,
    /// which is how the [AllowAnonymous] actions still require a signed-in user.
    /// </summary>
    private string UserEmail => User.FindFirstValue(ClaimTypes.Email);

    // A self-hosted site registers no IArtifactStorage: it creates no further hosts (CreateHost answers 400).
    public HostSetupController(Microsoft.Extensions.Caching.Distributed.IDistributedCache distributedCache, ILogger<FormController> logger, IArtifactStorage artifactStorage = null) {
        this.logger = logger;            
        this.artifactStorage = artifactStorage;
        this.cache = new CacheWrapper(distributedCache);            
    }        
        
    [AllowAnonymous]
    [HttpGet("[action]")]
    public async Task<ActionResult> DownloadScript(string hostId, string scriptType) {            
        // Read once before the work starts, so the chosen file name and the rebranding step below
        // agree for the whole request.
        bool reportr = ApplicationSettings.IsReportr;
                
        try
        {
            var userEmail = UserEmail;
            if  (userEmail == null) {           
                return Unauthorized();
            }                
                        
            // Logged before the cache lookup, so requests that then get 404 are recorded too.
            logger.LogInformation("[{Operation}] {UserEmail} downloaded {ScriptType} script for host {HostId}", nameof(DownloadScript), userEmail, scriptType, hostId);
            
            // A miss means CreateHost was never called for this email or its 3600 s entry has
            // expired; both give 404.
            var variablesJson = await cache.Get(MakeVariablesKey(userEmail));
            if (variablesJson == null) {
                return NotFound();
            }

            // A cached entry that fails to deserialize throws and ends in the 500 branch below.
            var variables = JsonConvert.DeserializeObject<SelfHostVariables>(variablesJson);
            // Only the host most recently cached for this user can be fetched.
            if (variables.HostId != hostId) {
                return NotFound();
            }
            
            // The two tags are looked up and cached separately; the cloud script uses only the x64
            // tag and the plain Windows script uses neither.
            var x64ImageTag = await GetCurrentTag(false);
            var armImageTag = await GetCurrentTag(true);
            var script = "";
            var filename = "";
            
            // Any other scriptType, including null, falls through to the cloud script.
            if (scriptType == "bash-docker") {
                script = SelfHostScriptTemplate.BuildBashDockerScript(userEmail, variables, x64ImageTag, armImageTag);
                filename = reportr ? "reportr.sh" : "zentetia.sh";
            } else if (scriptType == "windows-docker") {
                script = SelfHostScriptTemplate.BuildWindowsDockerScript(userEmail, variables, x64ImageTag, armImageTag);
                // Both Windows variants download under the same name, with a .cmd.txt ending.
                filename = reportr ? "reportr.cmd.txt" : "zentetia.cmd.txt";
            } else if (scriptType == "windows") {
                script = SelfHostScriptTemplate.BuildWindowsScript(userEmail, variables);
                filename = reportr ? "reportr.cmd.txt" : "zentetia.cmd.txt";
            } else {
                script = SelfHostScriptTemplate.BuildCloudScript(userEmail, variables, x64ImageTag);
                filename = reportr ? "reportr.txt" : "zentetia.txt";
            }
                
            // Rebranding runs on the finished script, after the template has filled in every
            // value.
            if (reportr) script = ModifyScriptForReportr(script);
            
            // Passing a download name to File makes ASP.NET Core send the script as an attachment
            // of type text/plain.
            var bytes = System.Text.Encoding.UTF8.GetBytes(script);                
            return File(bytes, "text/plain", filename);
        } 
        catch (Exception ex)
        {
            logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(DownloadScript), UserEmail, hostId);
            // Any exception, whether from the cache, deserialization or a template, becomes a 500
            // whose body wraps the exception in ErrorResult.
            return StatusCode(500, new ErrorResult(ex));
        }
    }


    /// <summary>
    /// Runs the same checks and lookups as DownloadScript, but returns all four scripts at once as
    /// JSON instead of one file.
    /// </summary>
    [AllowAnonymous]
    [ProducesResponseType(200, Type = typeof(DeploymentScripts))]        
    [HttpPost("[action]")]
    public async Task<ActionResult> GetDeploymentScripts(string hostId) {            
        try
        {
            var userEmail = User.FindFirstValue(ClaimTypes.Email);
            if  (userEmail == null) {           
                return Unauthorized();
            }                
            
            logger.LogInformation("[{Operation}] {UserEmail} retrieved scripts for host {HostId}", nameof(GetDeploymentScripts), userEmail, hostId);
            
            var variablesJson = await cache.Get(MakeVariablesKey(userEmail));
            if (variablesJson == null) {
                return NotFound();
            }

            var variables = JsonConvert.DeserializeObject<SelfHostVariables>(variablesJson);
            if (variables.HostId != hostId) {
                return NotFound();
            }
            
            var x64ImageTag = await GetCurrentTag(false);            
            var armImageTag = await GetCurrentTag(true);            
            
            // All four templates are filled on every call, whichever one the client goes on to
            // use.
            DeploymentScripts scripts = new DeploymentScripts {
                BashDockerScript = SelfHostScriptTemplate.BuildBashDockerScript(userEmail, variables, x64ImageTag, armImageTag),                     
                WindowsDockerScript = SelfHostScriptTemplate.BuildWindowsDockerScript(userEmail, variables, x64ImageTag, armImageTag),
                WindowsScript = SelfHostScriptTemplate.BuildWindowsScript(userEmail, variables), 
                CloudScript = SelfHostScriptTemplate.BuildCloudScript(userEmail, variables, x64ImageTag)
            };

            // The flag is read here at the point of use; each script gets the same replacements
            // separately.
            if (ApplicationSettings.IsReportr) {
                scripts.BashDockerScript = ModifyScriptForReportr(scripts.BashDockerScript);
                scripts.WindowsDockerScript = ModifyScriptForReportr(scripts.WindowsDockerScript);
                scripts.WindowsScript = ModifyScriptForReportr(scripts.WindowsScript);
                scripts.CloudScript = ModifyScriptForReportr(scripts.CloudScript);
            }

            return Ok(scripts);                
        } 
        catch (Exception ex)
        {
            logger.LogError(ex, "[{Operation}] failed for {UserEmail} for host {HostId}", nameof(GetDeploymentScripts), UserEmail, hostId);
            return StatusCode(500, new ErrorResult(ex));
        }
    }


    [AllowAnonymous]
    [HttpPost("[action]")]
    [ProducesResponseType(200, Type = typeof(string))]
    public async Task<ActionResult> CreateHost() {            
        try
        {
            var userEmail = User.FindFirstValue(ClaimTypes.Email);
            if  (userEmail == null) {           
                return Unauthorized();
            }                
            
            logger.LogInformation("[{Operation}] {UserEmail} is creating a host", nameof(CreateHost), userEmail);
            
            // A self-hosted instance cannot create further hosts.
            if (ApplicationSettings.IsSelfHosted) {                
                return BadRequest(); //  host already exists
            }            
            
            // An existing entry is reused, so repeat calls within the window return the same host
            // id and write no further storage records.
            var variablesJson = await cache.Get(MakeVariablesKey(userEmail));
            
            if (variablesJson == null) {                                                
                // Only a cache miss generates new credentials and storage records; if this call
                // throws, the cache write below is skipped and the next call starts over.
                var variables = await CreateHostForUser(artifactStorage, userEmail);
                variablesJson = JsonConvert.SerializeObject(variables);
            }
            
            // Written on every call, which resets the 3600 s window that both script endpoints
            // depend on.
            await cache.Set(MakeVariablesKey(userEmail), variablesJson, 3600);
                
            // Deserialized again so both branches read HostId the same way, from the JSON just
            // cached.
            var cachedVariables = JsonConvert.DeserializeObject<SelfHostVariables>(variablesJson);            
            // The returned host id is the hostId value the two script endpoints compare against.
            return Ok(cachedVariables.HostId);
        } 
        catch (Exception ex)
        {
            logger.LogError(ex, "[{Operation}] failed for {UserEmail}", nameof(CreateHost), UserEmail);
            return StatusCode(500, new ErrorResult(ex));
        }
    }            
        
    /// <summary>
    /// The host record is created before its owner record. Storage only ever receives the hash of
    /// the API key; the plain key stays in the returned variables.
    /// </summary>
    private static async Task<SelfHostVariables> CreateHostForUser(IArtifactStorage artifactStorage, string userEmail) {            
        // Every value is freshly generated on each call; TokenSecret is a 64-character random
        // string.
        var variables = new SelfHostVariables {
            HostId = ApiKeyManager.GenerateHostId(),
            ApiKey = ApiKeyManager.GenerateApiKey(),
            TokenSecret = KeyUtils.GenerateRandomString(64),
            EncryptionKey = EncryptDecrypt.GenerateKeyString()
        };
        
        var hashedKey = ApiKeyManager.HashApiKey(variables.ApiKey);            
        
        HostEntity entity = new HostEntity {
            HostId = variables.HostId,
            HashedKey = hashedKey,
            CreatedBy = userEmail,
        };

        // If this write throws, neither the owner record nor the cache entry is written; if the
        // owner write below throws, the host record stays in storage and the error reaches
        // CreateHost's 500 branch.
        await artifactStorage.CreateHost(entity);

        var hostOwner = new HostOwnerEntity {
            HostId = variables.HostId,
            Owner = userEmail                
        };

        await artifactStorage.CreateHostOwner(hostOwner);            
        return variables;
    }

    /// <summary>
    /// These are plain, case-sensitive substring replacements over the whole script. Any "8080",
    /// such as inside "18080", also becomes "8085".
    /// </summary>
    private static string ModifyScriptForReportr(string script) {
        // None of the replacement texts contains a later search string, so the order of these
        // calls does not change the result.
        script = script.Replace("zentetia", "reportr");
        script = script.Replace("ZenteTia", "Reportr");
        script = script.Replace("Visual DB", "Reportr");
        script = script.Replace("VISUAL_DB_IMAGE", "REPORTR_IMAGE");       
        script = script.Replace("8080", "8085");
        return script;
    }

    /// <summary>
    /// The cache key ends in "True" or "False". A found tag is kept for 3 * 60 * 60 = 10800 s. A
    /// null tag is not cached, so the next call asks Docker Hub again.
    /// </summary>
    private async Task<string> GetCurrentTag(bool arm) {        
        try {
            var key = $"currentTag:{arm}";
            // The cache read sits inside the try, so a cache failure also falls back to the
            // default tag.
            var currentTag = await cache.Get(key);
            if (currentTag == null) {
                currentTag = await DockerHub.GetCurrentTag(arm);
                if (currentTag == null) {
                    return DefaultImageTag;
                }
                // If this write throws, the tag just fetched is dropped and the catch returns the
                // default tag instead.
                await cache.Set(key, currentTag, 3 * 60 * 60);                    
            }
                    
            return currentTag;
        } catch {
            return DefaultImageTag;
        }            
    }

    /// <summary>
    /// One entry per email, so a user has at most one pending host at a time.
    /// </summary>
    private static string MakeVariablesKey(string userEmail) {
        // The email is used exactly as the claim gives it, so two emails that differ only in case
        // get separate entries.
        return "hostVariables:" + userEmail;
    }
}
