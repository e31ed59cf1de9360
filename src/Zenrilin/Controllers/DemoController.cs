/*
 * Creates a demo workspace for the signed-in caller and returns the new app id. It first creates
 * an app whose description carries an expiry date, then gets a Postgres database, either from the
 * remote claimable service when self-hosted or from storage otherwise. It stores that database as
 * the app's connection with an encrypted password, loads a bundled SQL script into it, and then
 * sets up or copies the demo artifacts. Any exception along the way is logged and returned as a
 * 500 carrying the error.
 */
using System.Diagnostics;
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Zenrilin.DataProviders;
using Zenrilin.Models;
using Zenrilin.Specification;

namespace Zenrilin.Controllers;

[Route("api/[controller]")]
[ApiController]
public class DemoController : ControllerBase
{
    /// <summary>
    /// Supplies the content root that LoadSqlScript uses to locate the bundled SQL file.
    /// </summary>
    private readonly IHostEnvironment environment;
    private readonly IStorage storage;
    private readonly ILogger<AppsController> logger;

    public DemoController(IHostEnvironment environment, IStorage storage, ILogger<AppsController> logger)
    {
        this.environment = environment;
        this.storage = storage;
        this.logger = logger;
    }

    [AllowAnonymous]
    [HttpPost("[action]")]
    [ProducesResponseType(200, Type = typeof(string))] // Ok
    public async Task<ActionResult> ProvisionDemoApp()
    {
        // UserEmail may still be null here, because the check that rejects a missing email comes
        // just below.
        logger.LogInformation("[{Operation}] provisioning demo for {UserEmail}", "ProvisionDemoApp", UserEmail);
        try
        {
            // The action allows anonymous access, so a caller whose token has no email claim only
            // gets as far as this 401.
            if (UserEmail == null)
            {
                return Unauthorized();
            }

            // The same provisioner creates the app now and, when not self-hosted, copies the
            // artifacts at the end.
            AppProvisioner provisioner = new AppProvisioner(storage, logger);

            // Create the app
            DateTime expirationDate = DateTime.UtcNow;
            // Dropping the time of day before adding 30 days means every call on the same UTC day
            // prints the same expiry date. The invariant culture keeps the month abbreviation in
            // English whatever the server culture is.
            expirationDate = expirationDate.Date;
            expirationDate = expirationDate.AddDays(30);
            string expirationDateString = expirationDate.ToString("MMM d, yyyy", System.Globalization.CultureInfo.InvariantCulture);
            string demoAppId = await provisioner.ProvisionApp("Demo", "Expires on " + expirationDateString, UserEmail);

            // Ensure a demo database can be provisioned.
            bool canCreateDatabase;
            // Availability is checked before any database is created, so a refusal throws and ends
            // in the 500 branch below.
            if (ApplicationSettings.IsSelfHosted)
            {
                canCreateDatabase = await RemoteClaimableDatabase.CanCreateDatabase(demoAppId, UserEmail);
            }
            else
            {
                canCreateDatabase = await ClaimableDatabase.CanCreateDatabase(storage);
            }
            if (!canCreateDatabase)
            {
                throw new ApplicationException("Demo workspace creation is currently unavailable.");
            }

            // Create the database
            string connectionName = "Demo"; // must match query specification
            DatabaseCreationResult databaseCreationResult;
            if (ApplicationSettings.IsSelfHosted)
            {
                databaseCreationResult = await RemoteClaimableDatabase.CreateDatabase(demoAppId, UserEmail, connectionName);
            }
            else
            {
                databaseCreationResult = await ClaimableDatabase.CreateDatabase(storage, UserEmail, demoAppId, connectionName);
            }
            // Only the encrypted form of the password, made with the application-wide key, is
            // placed in the stored connection.
            string storedPassword = EncryptDecrypt.EncryptTextAsText(databaseCreationResult.Password, ApplicationSettings.EncryptionKey);
            ConnectionData connectionData = new ConnectionData()
            {
                Name = connectionName,
                Type = "POSTGRES",
                ConnectionString = databaseCreationResult.ConnectionString,
                UserName = databaseCreationResult.UserName,
                EncryptedPassword = storedPassword,
                DatabaseCreatedAt = databaseCreationResult.CreatedAt,
                DatabaseId = databaseCreationResult.DatabaseId,
            };
            await storage.CreateConnection(demoAppId, connectionData);

            // The converted connection supplies the user name and password that are set as the
            // provider's credentials.
            Connection connection = StorageUtils.ConvertConnection(connectionData);
            // The provider is disposed after both the script and the artifact setup have finished.
            using (IDataProvider dataProvider = ProviderConfig.CreateDataProvider(connection))
            {
                dataProvider.Credentials = new Zenrilin.DataProviders.Credentials(connection.UserName, connection.Password);

                // Run the script
                string script = await LoadSqlScript();
                Stopwatch scriptStopwatch = Stopwatch.StartNew();
                // The script gets up to 300 seconds, because loading the whole sample database can
                // take far longer than a normal query.
                await dataProvider.RunScript(script, timeoutSeconds: 300);
                // Integer division truncates, so a run of 4,999 ms is logged as 4 seconds.
                long scriptElapsedTime = scriptStopwatch.ElapsedMilliseconds / 1000;
                logger.LogInformation("[{Operation}] database script ran in {ScriptElapsedTime} seconds", "ProvisionDemoApp", scriptElapsedTime);

                // Self-hosted installs build the demo artifacts from storage, while hosted ones
                // copy them from the configured source app; both pass the IsReportr flag.
                if (ApplicationSettings.IsSelfHosted)
                {
                    await storage.SetupDemoArtifacts(demoAppId, ApplicationSettings.IsReportr);
                }
                else
                {
                    await provisioner.CopyArtifacts(ApplicationSettings.DemoSourceAppid, demoAppId, ApplicationSettings.IsReportr);
                }
                return Ok(demoAppId);
            }
        }
        catch (Exception error)
        {
            logger.LogError(error, "[{Operation}] failed for {UserEmail}", "ProvisionDemoApp", UserEmail);
            return StatusCode(StatusCodes.Status500InternalServerError, new ErrorResult(error));
        }
    }

    /// <summary>
    /// Reads Data/chinook-postgres.sql under the content root. A missing file throws, and
    /// ProvisionDemoApp's catch turns that into a 500.
    /// </summary>
    private async Task<string> LoadSqlScript()
    {
        string ScriptFilePath = Path.Combine(environment.ContentRootPath, "Data", "chinook-postgres.sql");
        return await System.IO.File.ReadAllTextAsync(ScriptFilePath);
    }

    /// <summary>
    /// Returns the caller's email claim, or null when there is none, for example for an anonymous
    /// request.
    /// </summary>
    private String UserEmail
    {
        get
        {
            return User.FindFirstValue(ClaimTypes.Email);
        }
    }
}
