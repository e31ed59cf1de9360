/*
 * Checks a formula for a builder: the query specification is loaded from storage by app id and
 * query name, then handed with the formula to Utils.CheckFormula, whose resulting DataType is
 * returned with status 200. A ParserException becomes a 400 response whose ParserErrorResult turns
 * the parser's character offset into a line and column. Any other exception is logged as an error
 * and returned as a 500 ErrorResult.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Security.Claims;

using FormulaParser;
using Zenrilin.Models;
using Zenrilin.Specification;

namespace Zenrilin.Controllers
{
    [Route("api/Apps/{appId}/[controller]")]
    [ApiController]
    public class FormulaBuilderController: ControllerBase {

        private readonly IStorage storage;
        private readonly ILogger<FormulaBuilderController> logger;

        /// <summary>
        /// Read from the email claim of the signed-in user and used only in log messages; it is
        /// null when that claim is absent.
        /// </summary>
        private string UserEmail => User.FindFirstValue(ClaimTypes.Email);

        public FormulaBuilderController(IStorage storage, ILogger<FormulaBuilderController> logger) {
            this.storage = storage;
            this.logger = logger;
        }

        /// <summary>
        /// Only users in the Builder role may call this.
        /// </summary>
        [Authorize(Roles = "Builder")]
        [HttpPost("[action]")]
        [ProducesResponseType(200, Type = typeof(DataType))]
        public async Task<ActionResult> CheckFormula([FromRoute]string appId, string queryName, [FromBody]string formula) {            
            logger.LogInformation("[{Operation}] {UserEmail} checked a formula in app {AppId}", nameof(CheckFormula), UserEmail, appId);
            try
            {
                var querySpecification = await storage.GetQuery(appId, queryName);
                var type = Utils.CheckFormula(querySpecification, formula);
                return Ok(type);
            }
            catch (FormulaParser.ParserException e)
            {                
                logger.LogWarning("[{Operation}] failed for {UserEmail} in app {AppId}: [{Formula}], [{ErrorMessage}]", nameof(CheckFormula), UserEmail, appId, formula, e.Message);
                return BadRequest(new ParserErrorResult(formula, e));
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(CheckFormula), UserEmail, appId);
                return StatusCode(500, new ErrorResult(ex));
            }
        }
    }

    public class ParserErrorResult
    {
        public string Error {get; set;}
        public int SourceIndex { get; set; }
        public int LineNumber { get; set; }
        public int Column { get; set; }

        internal ParserErrorResult(string formula, FormulaParser.ParserException ex)
        {
            this.Error = ex.Message;
            this.SourceIndex = ex.SourceIndex;

            // A negative SourceIndex skips the scan, so LineNumber and Column stay 0.
            if (this.SourceIndex >= 0)
            {
                int line = 1;
                int column = 1;
                int i = 0;
                
                // Stops at the end of the formula, so an offset past the end reports the position
                // after the last character.
                while (i < this.SourceIndex && i < formula.Length)
                {
                    if (formula[i] == '\r' && i + 1 < formula.Length && formula[i + 1] == '\n')
                    {
                        i += 2;
                        line++;
                        column = 1;
                    }
                    else if (formula[i] == '\n')
                    {
                        i++;
                        line++;
                        column = 1;
                    }
                    else
                    {
                        i++;
                        column++;
                    }
                }
                
                this.LineNumber = line;
                this.Column = column;
            }
        }

        /// <summary>
        /// Leaves SourceIndex, LineNumber and Column at 0.
        /// </summary>
        public ParserErrorResult(string message)
        {
            this.Error = message;
        }
    }
}
