/*
 * Type-checks a formula typed by a builder against one stored query and reports either the
 * formula's resulting DataType or where parsing failed. CheckFormula loads the query, passes it
 * with the raw formula to Utils.CheckFormula, and maps a ParserException to a 400 carrying a
 * ParserErrorResult. ParserErrorResult turns the parser's character offset into a 1-based line and
 * column by walking the formula text.
 */
using Zenrilin.Specification;
using Zenrilin.Models;
using Microsoft.AspNetCore.Mvc;
using FormulaParser;
using Zenrilin.Storage;
using Microsoft.AspNetCore.Authorization;
using System.Security.Claims;

namespace Zenrilin.Controllers;

[Route("api/Apps/{appId}/[controller]")]
[ApiController]
public class FormulaBuilderController : ControllerBase
{
    private readonly IStorage storage;
    private readonly ILogger<FormulaBuilderController> logger;

    private string UserEmail
    {
        get { return this.User.FindFirstValue(ClaimTypes.Email); }
    }

    public FormulaBuilderController(IStorage storage, ILogger<FormulaBuilderController> logger)
    {
        this.storage = storage;
        this.logger = logger;
    }

    [Authorize(Roles = "Builder")]
    [HttpPost("[action]")]
    [ProducesResponseType(typeof(DataType), 200)]
    public async Task<ActionResult> CheckFormula([FromRoute] string appId, string queryName, [FromBody] string formula)
    {
        logger.LogInformation("[{Operation}] {UserEmail} checked a formula in app {AppId}", nameof(CheckFormula), UserEmail, appId);
        try
        {
            var query = await this.storage.GetQuery(appId, queryName);
            var dataType = Utils.CheckFormula(query, formula);
            return this.Ok(dataType);
        }
        catch (ParserException ex)
        {
            logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(CheckFormula), UserEmail, appId);
            // The formula is passed along so the error position can be worked out from its text.
            return this.BadRequest(new ParserErrorResult(formula, ex));
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(CheckFormula), UserEmail, appId);
            return this.StatusCode(500, new ErrorResult(ex));
        }
    }
}

/// <summary>
/// Error payload that points at a position inside a formula. A negative SourceIndex leaves
/// LineNumber and Column at 0.
/// </summary>
public class ParserErrorResult
{
    public string Error { get; set; }
    public int SourceIndex { get; set; }
    public int LineNumber { get; set; }
    public int Column { get; set; }

    internal ParserErrorResult(string formula, ParserException ex)
    {
        Error = ex.Message;
        SourceIndex = ex.SourceIndex;
        if (SourceIndex >= 0)
        {
            // count the number of new lines upto sourceIndex
            int lineNo = 1;
            int column = 1;
            int index = 0;
            // The loop stops at whichever comes first, SourceIndex or the end of the text, so an
            // index past the end gives the position just after the last character.
            while (index < SourceIndex && index < formula.Length)
            {
                // check for crlf first
                if (formula[index] == '\r' && index < formula.Length - 1 && formula[index + 1] == '\n')
                {
                    index += 2;
                    lineNo++;
                    column = 1;
                }
                else if (formula[index] == '\n')
                {
                    index++;
                    lineNo++;
                    column = 1;
                }
                else
                {
                    index++;
                    column++;
                }
            }

            LineNumber = lineNo;
            Column = column;
        }
    }

    /// <summary>
    /// Carries only a message; SourceIndex, LineNumber and Column stay 0.
    /// </summary>
    public ParserErrorResult(string message)
    {
        Error = message;
    }
}
