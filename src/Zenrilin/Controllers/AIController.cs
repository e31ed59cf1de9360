/*
 * Exposes POST endpoints under an app's route that turn natural-language input into AI results: a
 * translation that uses one connection's table DDL, a logical table schema, and a suggested form
 * layout. Each action logs the caller and makes the same choice of backend. When
 * ApplicationSettings.HaveOpenAIKey is set it calls the in-process helper class, and otherwise it
 * calls RemoteAI. Errors are mapped the same way everywhere: an ApplicationException becomes a 400
 * with an ErrorResult, and any other exception becomes a 500.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Mvc;
using Zenrilin.AI.OpenAI;
using System.Security.Claims;
using Zenrilin.DataProviders;
using Zenrilin.Models;
using Zenrilin.Specification;
using System;

namespace Zenrilin.Controllers
{
   [Route("api/Apps/{appId}/[controller]")]
   [ApiController]
   public class AIController : Controller
   {
      private readonly IStorage storage;
      private readonly ILogger<AIController> logger;
      /// <summary>
      /// Reads the email claim on each access. FindFirstValue gives null when the claim is absent,
      /// and that null then appears in the log messages.
      /// </summary>
      private string UserEmail { get { return User.FindFirstValue(ClaimTypes.Email); } }

      public AIController(IStorage storage, ILogger<AIController> logger)
      {
         this.storage = storage;
         this.logger = logger;
      }

      [Authorize(Roles = "DatabaseAdmin")]
      [HttpPost("[action]")]
      [ProducesResponseType(200, Type = typeof(TranslationResult))]
      public async Task<ActionResult> TranslateNaturalLanguage([FromRoute] string appId, string connectionName, [FromBody] TranslationInput input)
      {
         logger.LogInformation("[{Operation}] {UserEmail}, in app {AppId}", "TranslateNaturalLanguage", UserEmail, appId);

         // ApiController binds this simple parameter from the query string, so a missing value
         // gets a 400 here before any storage or provider call.
         if (string.IsNullOrEmpty(connectionName))
            return BadRequest(new ErrorResult("A connection must be specified."));

         try
         {
            var connection = await StorageUtils.GetConnection(storage, appId, connectionName);
            // The provider is disposed when the using block exits, whether through the return
            // below or through an exception caught further down.
            using (var provider = ProviderConfig.CreateDataProvider(connection))
            {
               // The DDL of all tables and the RDBMS name both go to the translator, so the result
               // is built for this connection's schema and database kind.
               var ddl = await provider.GetAllTablesDDL();
               var rdbms = provider.GetRdbmsName();

               TranslationResult result;
               // With the key set, the call goes to the local class; otherwise RemoteAI receives
               // the same arguments.
               if (ApplicationSettings.HaveOpenAIKey)
                  result = await NaturalLanguageQueryAI.TranslateNaturalLanguage(rdbms, ddl, input.NaturalLanguage, input.IsQuery);
               else
                  result = await RemoteAI.TranslateNaturalLanguage(rdbms, ddl, input.NaturalLanguage, input.IsQuery);

               return Ok(result);
            }
         }
         catch (ApplicationException ex)
         {
            // This catch has to come before the general Exception catch, because C# rejects a more
            // specific catch placed after a general one as unreachable.
            logger.LogError(ex, "[{Operation}] failed for {UserEmail}", "TranslateNaturalLanguage", UserEmail);
            return BadRequest(new ErrorResult(ex));
         }
         catch (Exception ex)
         {
            logger.LogError(ex, "[{Operation}] failed for {UserEmail}", "TranslateNaturalLanguage", UserEmail);
            return StatusCode(500, new ErrorResult(ex));
         }
      }

      /// <summary>
      /// Restricted to DatabaseAdmin. The description is the raw JSON string body, and no
      /// connection or provider is opened.
      /// </summary>
      [Authorize(Roles = "DatabaseAdmin")]
      [HttpPost("[action]")]
      [ProducesResponseType(200, Type = typeof(LogicalTableSchema))]
      public async Task<ActionResult> GenerateTableSchema([FromRoute] string appId, [FromBody] string naturalLanguageDescription)
      {
         logger.LogInformation("[{Operation}] {UserEmail}, in app {AppId}", "GenerateTableSchema", UserEmail, appId);

         try
         {
            LogicalTableSchema result;
            if (ApplicationSettings.HaveOpenAIKey)
               result = await NaturalLanguageSchemaAI.GenerateTableSchema(naturalLanguageDescription);
            else
               result = await RemoteAI.GenerateTableSchema(naturalLanguageDescription);

            return Ok(result);
         }
         catch (ApplicationException ex)
         {
            logger.LogError(ex, "[{Operation}] failed for {UserEmail}", "GenerateTableSchema", UserEmail);
            return BadRequest(new ErrorResult(ex));
         }
         catch (Exception ex)
         {
            logger.LogError(ex, "[{Operation}] failed for {UserEmail}", "GenerateTableSchema", UserEmail);
            return StatusCode(500, new ErrorResult(ex));
         }
      }

      /// <summary>
      /// Open to the Builder role rather than DatabaseAdmin. The posted field list is passed
      /// unchanged to whichever layout backend is chosen.
      /// </summary>
      [Authorize(Roles = "Builder")]
      [HttpPost("[action]")]
      [ProducesResponseType(200, Type = typeof(FormLayoutSuggestion))]
      public async Task<ActionResult> GenerateFormLayout([FromRoute] string appId, [FromBody] List<FieldForLayout> fields)
      {
         logger.LogInformation("[{Operation}] {UserEmail}, in app {AppId}", "GenerateFormLayout", UserEmail, appId);

         try
         {
            FormLayoutSuggestion result;
            if (ApplicationSettings.HaveOpenAIKey)
               result = await FormLayoutAI.LayoutForm(fields);
            else
               result = await RemoteAI.LayoutForm(fields);

            return Ok(result);
         }
         catch (ApplicationException ex)
         {
            logger.LogError(ex, "[{Operation}] failed for {UserEmail}", "GenerateFormLayout", UserEmail);
            return BadRequest(new ErrorResult(ex));
         }
         catch (Exception ex)
         {
            logger.LogError(ex, "[{Operation}] failed for {UserEmail}", "GenerateFormLayout", UserEmail);
            return StatusCode(500, new ErrorResult(ex));
         }
      }
   }
}
