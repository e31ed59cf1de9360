/*
 * Edits the calculated fields stored inside a saved query. Each action loads the whole query from
 * IStorage, changes its field list in memory and writes the whole query back with UpdateQuery. New
 * field names must pass FormulaParser.Util.IsValidClsIdentifier. Utils.CheckFormula checks
 * formulas against the query and also yields the data type stored with the field. Any exception,
 * including one raised by the formula check, is logged and returned as 400.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Zenrilin.Storage;
using Zenrilin.Models;
using Microsoft.AspNetCore.Authorization;
using System.Security.Claims;
using Microsoft.Extensions.Logging;

namespace Zenrilin.Controllers
{
	[Route("api/Apps/{appId}/[controller]")]
	[ApiController]
	public class QueryController : ControllerBase
	{
		private readonly IStorage storage;
		private readonly ILogger<QueryController> logger;

		private string UserEmail => User.FindFirstValue(ClaimTypes.Email);

		public QueryController(IStorage storage, ILogger<QueryController> logger)
		{
			this.storage = storage;
			this.logger = logger;
		}

		[Authorize(Roles = "Builder")]
		[HttpPost("[action]")]
		public async Task<ActionResult> AddCalculatedField([FromRoute] string appId, string queryName,
			string fieldName, [FromBody] string formula)
		{
			logger.LogInformation("[{Operation}] {UserEmail} added calculated field in query [{QueryName}] in app {AppId}",
				nameof(AddCalculatedField), UserEmail, queryName, appId);
			try
			{
				// The name is validated before the query is loaded, so a bad identifier is
				// rejected without a storage read.
				if (!FormulaParser.Util.IsValidClsIdentifier(fieldName, out string message))
				{
					return BadRequest(new ErrorResult(message));
				}
				var query = await storage.GetQuery(appId, queryName);
				// The formula is checked before the duplicate-name test, so a request with both a
				// bad formula and a taken name reports the formula problem.
				var dataType = Utils.CheckFormula(query, formula);
				if (query.FindField(fieldName) != null)
				{
					return BadRequest(new ErrorResult("A field with the specified name already exists."));
				}
				query.Fields.Add(new Specification.Field(fieldName, formula, dataType));
				await storage.UpdateQuery(appId, query);
				return Ok();
			}
			catch (Exception ex)
			{
				logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}",
					nameof(AddCalculatedField), UserEmail, appId);
				return BadRequest(new ErrorResult(ex));
			}
		}

		[Authorize(Roles = "Builder")]
		[HttpPost("[action]")]
		public async Task<ActionResult> UpdateCalculatedField([FromRoute] string appId, string queryName,
			string oldFieldName, string newFieldName, [FromBody] string formula)
		{
			logger.LogInformation("[{Operation}] {UserEmail} updated calculated field in query [{QueryName}] in app {AppId}",
				nameof(UpdateCalculatedField), UserEmail, queryName, appId);
			try
			{
				if (!FormulaParser.Util.IsValidClsIdentifier(newFieldName, out string message))
				{
					return BadRequest(new ErrorResult(message));
				}
				var query = await storage.GetQuery(appId, queryName);
				var dataType = Utils.CheckFormula(query, formula);
				// Lower-invariant comparison: when the names differ only by letter case, e.g.
				// Total to TOTAL, the clash test is skipped and the update goes ahead.
				if (newFieldName.ToLowerInvariant() != oldFieldName.ToLowerInvariant() &&
					query.FindField(newFieldName) != null)
				{
					return BadRequest(new ErrorResult("Can't update field name because a field with the specified name already exists."));
				}
				var field = query.FindField(oldFieldName);
				if (query.FindField(oldFieldName) == null)
				{
					return BadRequest(new ErrorResult("Unable to find the specified field."));
				}
				// The field object is changed in place inside the loaded query, so the single
				// UpdateQuery call persists the new name, formula and type together.
				field.FieldName = newFieldName;
				field.Formula = formula;
				field.DataType = dataType;
				await storage.UpdateQuery(appId, query);
				return Ok();
			}
			catch (Exception ex)
			{
				logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}",
					nameof(UpdateCalculatedField), UserEmail, appId);
				return BadRequest(new ErrorResult(ex));
			}
		}

		[Authorize(Roles = "Builder")]
		[HttpDelete("[action]")]
		public async Task<ActionResult> DeleteCalculatedField([FromRoute] string appId, string queryName, string fieldName)
		{
			logger.LogInformation("[{Operation}] {UserEmail} deleted a calculated field in app {AppId}",
				nameof(DeleteCalculatedField), UserEmail, appId);
			try
			{
				var query = await storage.GetQuery(appId, queryName);
				// The removal exists only in memory until UpdateQuery writes the query back.
				query.DeleteField(fieldName);
				await storage.UpdateQuery(appId, query);
				return Ok();
			}
			catch (Exception ex)
			{
				logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}",
					nameof(DeleteCalculatedField), UserEmail, appId);
				return BadRequest(new ErrorResult(ex));
			}
		}
	}
}
