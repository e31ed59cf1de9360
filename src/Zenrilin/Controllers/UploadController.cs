/*
 * CSV import endpoints under api/Apps/{appId}/Upload, all limited to DatabaseAdmin. UploadDataFile
 * parses an uploaded form file into a DataFile through DataFileTools. The later actions take a key
 * string with a header flag and culture to re-parse, to try field types, or to import the data
 * into a table on a stored connection. Errors follow one scheme: ApplicationException gives a 400
 * and any other exception gives a 500, carrying the message or an ErrorResult.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Logging;
using Zenrilin.Models;

namespace Zenrilin.Controllers
{
	[Route("api/Apps/{appId}/[controller]"), ApiController]
	public class UploadController : ControllerBase
	{
		private readonly IStorage storage;
		/// <summary>
		/// Wraps the injected IDistributedCache and is used only by ImportDataIntoTable.
		/// </summary>
		private readonly CacheWrapper cache;
		private readonly ILogger<UploadController> logger;

		private string? UserEmail => User.FindFirstValue(System.Security.Claims.ClaimTypes.Email);

		public UploadController(IStorage storage, IDistributedCache distributedCache, ILogger<UploadController> logger)
		{
			this.storage = storage;
			this.cache = new CacheWrapper(distributedCache);
			this.logger = logger;
		}

		[Authorize(Roles = Roles.DatabaseAdmin), HttpPost("[action]"), ProducesResponseType(200, Type = typeof(DataFile))]
		public async Task<ActionResult> UploadDataFile([FromRoute] string appId, IFormFile file)
		{
			this.logger.LogInformation("[{Operation}] {UserEmail} uploaded data file in app {AppId}", "UploadDataFile", this.UserEmail, appId);

			try
			{
				// A request without a form file bound to "file" gets a plain-text 400 before any
				// parsing.
				if (file == null)
				{
					return BadRequest("\"file\" parameter is not set");
				}

				DataFile dataFile;
				// The stream is disposed after SaveCSVToFile completes. The initial parse uses the
				// fixed arguments true and "en-US", which SetConversionSettings can later change
				// for a key.
				using (Stream stream = file.OpenReadStream())
				{
					dataFile = await DataFileTools.SaveCSVToFile(true, "en-US", stream).ConfigureAwait(false);
				}
				return Ok(dataFile);
			}
			catch (InconsistentFieldCountException e)
			{
				this.logger.LogWarning("[{Operation}] failed for {UserEmail} in app {AppId}: {Message}", "UploadDataFile", this.UserEmail, appId, e.Message);
				return BadRequest(e.BadRecord);
			}
			catch (ApplicationException e)
			{
				this.logger.LogError(e, "[{Operation}] failed for {UserEmail} in app {AppId}", "UploadDataFile", this.UserEmail, appId);
				return BadRequest(e.Message);
			}
			catch (System.Exception e)
			{
				this.logger.LogError(e, "[{Operation}] failed for {UserEmail} in app {AppId}", "UploadDataFile", this.UserEmail, appId);
				return StatusCode(500, e.Message);
			}
		}

		[Authorize(Roles = Roles.DatabaseAdmin), HttpPost("[action]"), ProducesResponseType(200, Type = typeof(DataFile))]
		public async Task<ActionResult> SetConversionSettings([FromRoute] string appId, string key, bool firstRecordIsFieldNames, string culture)
		{
			this.logger.LogInformation("[{Operation}] {UserEmail} uploaded data file in app {AppId}", "SetConversionSettings", this.UserEmail, appId);

			try
			{
				DataFile dataFile = await DataFileTools.ApplyConversionSettings(key, firstRecordIsFieldNames, culture);
				return Ok(dataFile);
			}
			catch (ApplicationException e)
			{
				this.logger.LogError(e, "[{Operation}] failed for {UserEmail} in app {AppId}", "SetConversionSettings", this.UserEmail, appId);
				return BadRequest(e.Message);
			}
			catch (System.Exception e)
			{
				this.logger.LogError(e, "[{Operation}] failed for {UserEmail} in app {AppId}", "SetConversionSettings", this.UserEmail, appId);
				return StatusCode(500, e.Message);
			}
		}

		[Authorize(Roles = Roles.DatabaseAdmin), HttpPost("[action]"), ProducesResponseType(200, Type = typeof(List<ConversionError>))]
		public async Task<ActionResult> ApplyFieldTypes([FromRoute]  string appId, string key, bool firstRecordIsFieldNames, string culture, [FromBody] Specification.DataType[] fieldTypes)
		{
			this.logger.LogInformation("[{Operation}] {UserEmail} applied field types in app {AppId}", "ApplyFieldTypes", this.UserEmail, appId);

			try
			{
				List<ConversionError> errors = await DataFileTools.TryApplyFieldTypes(key, fieldTypes, firstRecordIsFieldNames, culture);
				// The ConversionError list is returned with 200 whatever its length. Only
				// exceptions lead to 400 or 500.
				return Ok(errors);
			}
			catch (ApplicationException e)
			{
				this.logger.LogError(e, "[{Operation}] failed for {UserEmail} in app {AppId}", "ApplyFieldTypes", this.UserEmail, appId);
				return BadRequest(e.Message);
			}
			catch (System.Exception e)
			{
				this.logger.LogError(e, "[{Operation}] failed for {UserEmail} in app {AppId}", "ApplyFieldTypes", this.UserEmail, appId);
				return StatusCode(500, e.Message);
			}
		}

		[Authorize(Roles = Roles.DatabaseAdmin), HttpPost("[action]"), ProducesResponseType(200)]
		public async Task<ActionResult> ImportDataIntoTable([FromRoute]  string appId, string key, string connectionName, bool firstRecordIsFieldNames, string culture, string tableName, string primaryKeyColumnName, [FromBody] Specification.Column[] columns)
		{
			this.logger.LogInformation("[{Operation}] {UserEmail} imported data into table [{TableName}] in app {AppId}", "ImportDataIntoTable", this.UserEmail, tableName, appId);

			try
			{
				// The import needs the caller's user ID, so a request without a token payload gets
				// 401 before storage is touched.
				TokenPayload? payload = UserUtils.GetLoggedInUser(HttpContext);
				if (payload == null) return Unauthorized();

				// The connection is looked up by name and passed on as returned, even if null.
				Specification.Connection? connection = await StorageUtils.GetConnection(storage, appId, connectionName);
				// The result of this call is neither awaited nor inspected, and 200 follows as
				// soon as it returns.
				DataFileTools.ImportDataIntoTable(appId, payload.UserId, key, connection, null, tableName, primaryKeyColumnName, columns, firstRecordIsFieldNames, culture, cache);

				return Ok();
			}
			catch (ApplicationException e)
			{
				this.logger.LogError(e, "[{Operation}] failed for {UserEmail} in app {AppId}", "ImportDataIntoTable", this.UserEmail, appId);
				// Unlike the other actions in this controller, errors here are returned as
				// ErrorResult objects rather than message strings.
				return BadRequest(new ErrorResult(e));
			}
			catch (System.Exception e)
			{
				this.logger.LogError(e, "[{Operation}] failed for {UserEmail} in app {AppId}", "ImportDataIntoTable", this.UserEmail, appId);
				return StatusCode(500, new ErrorResult(e));
			}
		}

		[Authorize(Roles = Roles.DatabaseAdmin), HttpPost("[action]")]
		public ActionResult Test([FromRoute] string appId, [FromBody] BadRecord badRecord)
		{
			return Ok();
		}
	}
}
