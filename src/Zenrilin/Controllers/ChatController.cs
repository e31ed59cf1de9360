/*
 * Serves the per-app AI chat API. Builders read and save a model list stored as one app property,
 * and ask chat questions whose answers stream back as newline-delimited JSON bubbles. They can
 * also have SQL classified or explained by a chosen model. Every model call resolves its model
 * through FindModel, which falls back to a built-in default model when the app has none; that
 * default is metered per user in the distributed cache. Chat transcripts can be archived to file
 * storage with an optional password hash and fetched later without sign-in, with wrong passwords
 * counted per archive and client address in the same cache.
 */
using System.Security.Claims;
using System.Text;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using Serilog;
using Zenrilin.DataProviders;
using Zenrilin.Models;
using Zenrilin.Models.DatabaseChat;
using Zenrilin.Specification;

namespace Zenrilin.Controllers;

[Route("api/Apps/{appId}/[controller]")]
[ApiController]
public class ChatController : Controller
{
    /// <summary>
    /// Sent in place of each stored non-empty API key by GetModelConfig. SaveModelConfig treats any
    /// non-empty key made only of asterisks, of this length or any other, as "keep the key already
    /// stored for this model id".
    /// </summary>
    public static readonly string KeyMask = "****************************";
    /// <summary>
    /// Name of the app property holding the whole model list as one JSON string; GetModelConfig,
    /// SaveModelConfig and FindModel all read it.
    /// </summary>
    private const string ModelConfigVariable = "MODEL_CONFIG"; // Not a secret, so not putting in Secrets

    private readonly IStorage storage;
    private readonly IFileStorage fileStorage;
    private readonly Microsoft.Extensions.Logging.ILogger<FormsController> logger;
    /// <summary>
    /// Holds free-question counters, cached schema DDL, cached archive password hashes and
    /// failed-attempt counters, each under its own key prefix with an expiry given in seconds.
    /// </summary>
    private readonly CacheWrapper cache;
    /// <summary>
    /// Used for every streamed chat line. It gives camelCase names and enum values, and no
    /// indentation, so each object stays on one line as NDJSON needs. It also drops nulls and
    /// leaves date-like strings as strings.
    /// </summary>
    public static readonly JsonSerializerSettings NdjsonSerializerSettings = new()
    {
        ContractResolver = new DefaultContractResolver
        {
            NamingStrategy = new CamelCaseNamingStrategy()
        },
        Converters = new List<JsonConverter>
        {
            new StringEnumConverter(new CamelCaseNamingStrategy())
        },
        Formatting = Formatting.None,
        NullValueHandling = NullValueHandling.Ignore,
        DateParseHandling = DateParseHandling.None
    };

    /// <summary>
    /// Shared limit: free default-model questions per user, and wrong snapshot passwords per
    /// archive and client before GetSnapshot answers 429.
    /// </summary>
    private const int MAX_ATTEMPTS = 10;
    /// <summary>
    /// Also used as the expiry for cached schema DDL and cached archive password hashes.
    /// </summary>
    private const int LOCKOUT_PERIOD = 300; // Lockout period in seconds
    /// <summary>
    /// Email claim of the signed-in user; FindFirstValue gives null when the claim is absent, so
    /// GetSnapshot logs the client address instead.
    /// </summary>
    private string UserEmail => User.FindFirstValue(System.Security.Claims.ClaimTypes.Email);

    public ChatController(
        IStorage storage,
        IFileStorage fileStorage,
        Microsoft.Extensions.Caching.Distributed.IDistributedCache distributedCache,
        Microsoft.Extensions.Logging.ILogger<FormsController> logger)
    {
        this.storage = storage;
        this.fileStorage = fileStorage;
        this.logger = logger;
        // Counters and cached values live in the shared distributed cache, so they persist across
        // requests even though a new wrapper is made per controller instance.
        this.cache = new CacheWrapper(distributedCache);
    }

    /// <summary>
    /// Builders may read the config but only DatabaseAdmin may save it; keys are replaced by the
    /// mask before the config is returned.
    /// </summary>
    [Authorize(Roles = "Builder")]
    [HttpGet("[action]")]
    [ProducesResponseType(200, Type = typeof(ModelConfig))]
    public async Task<ActionResult> GetModelConfig([FromRoute] string appId)
    {
        logger.LogInformation(
            "[{Operation}] {UserEmail} got model config, in app {AppId}",
            nameof(GetModelConfig), UserEmail, appId);

        try
        {
            var modelConfigText = await storage.GetAppProperty(appId, ModelConfigVariable);
            // An app with no saved property gets an empty config rather than an error.
            if (string.IsNullOrEmpty(modelConfigText))
            {
                return Ok(new ModelConfig());
            }

            var modelConfig = ModelConfig.FromJson(modelConfigText);
            if (modelConfig.Models != null)
            {
                foreach (var model in modelConfig.Models)
                {
                    // Empty keys stay empty so the client can tell "no key" apart from "key
                    // stored".
                    if (!string.IsNullOrEmpty(model.ApiKey))
                    {
                        model.ApiKey = KeyMask;
                    }
                }
            }

            return Ok(modelConfig);
        }
        catch (ApplicationException aex)
        {
            logger.LogError(aex, "[{Operation}] failed", nameof(GetModelConfig));
            return BadRequest(new ErrorResult(aex));
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{Operation}] failed", nameof(GetModelConfig));
            return StatusCode(500, new ErrorResult(ex));
        }
    }

    /// <summary>
    /// Merges the posted list with the stored one and then replaces the stored property with it.
    /// Masked keys are restored from the stored model with the same id, and new models get ids.
    /// Each model must have an alias and an absolute endpoint. Any validation failure throws before
    /// SetAppProperty, so the stored config stays as it was and the caller gets a 400.
    /// </summary>
    [Authorize(Roles = "DatabaseAdmin")]
    [HttpPut("[action]")]
    [ProducesResponseType(200, Type = typeof(void))]
    public async Task<ActionResult> SaveModelConfig([FromRoute] string appId, [FromBody] ModelConfig modelConfig)
    {
        logger.LogInformation(
            "[{Operation}] {UserEmail} saved model config, in app {AppId}",
            nameof(SaveModelConfig), UserEmail, appId);

        try
        {
            var oldModelConfig = ModelConfig.FromJson(await storage.GetAppProperty(appId, ModelConfigVariable));

            if (modelConfig.Models != null)
            {
                // Walks backwards so RemoveAt(i) does not shift entries still to be visited;
                // removing index 2 of 4 leaves indexes 0 and 1 where they were.
                for (int i = modelConfig.Models.Count - 1; i >= 0; i--)
                {
                    var model = modelConfig.Models[i];
                    // An all-asterisk key means "unchanged": the real key is copied from the
                    // stored model with this id. A masked model whose id is not stored is dropped
                    // from the list.
                    if (!string.IsNullOrEmpty(model.ApiKey) && model.ApiKey.All(c => c == '*'))
                    {
                        var oldModel = oldModelConfig.FindModel(model.Id);
                        if (oldModel == null)
                        {
                            modelConfig.Models.RemoveAt(i);
                        }
                        else
                        {
                            model.ApiKey = oldModel.ApiKey;
                        }
                    }

                    if (string.IsNullOrEmpty(model.Alias))
                    {
                        throw new ApplicationException("One or more models do not have a valid alias.");
                    }

                    // New model was added
                    if (string.IsNullOrEmpty(model.Id))
                    {
                        // Only models posted without an id get a new one; existing ids are kept so
                        // the mask lookup above and FindModel keep matching.
                        model.Id = IdUtils.Generate8CharId();
                    }

                    // Requires a well-formed absolute URI: a value with a scheme and host passes,
                    // while a bare host name without a scheme fails.
                    if (!Uri.IsWellFormedUriString(model.Endpoint, UriKind.Absolute))
                    {
                        throw new ApplicationException($"Model \"{model.Alias}\" does not have a valid endpoint.");
                    }
                }
            }

            var json = modelConfig.ToJson();
            await storage.SetAppProperty(appId, ModelConfigVariable, json);

            return Ok();
        }
        catch (ApplicationException aex)
        {
            logger.LogError(aex, "[{Operation}] failed", nameof(SaveModelConfig));
            return BadRequest(new ErrorResult(aex));
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{Operation}] failed", nameof(SaveModelConfig));
            return StatusCode(500, new ErrorResult(ex));
        }
    }

    // Used to provide descriptive text
    public void dummy(ChatBubble chatBubble)
    {
    }

    /// <summary>
    /// Streams the answer as NDJSON, writing and flushing each bubble from the provider as its own
    /// line. Failures are written as a final line of type error rather than an HTTP error status,
    /// so the client reads errors from the same stream.
    /// </summary>
    [Authorize(Roles = "Builder")]
    [HttpPost("[action]")]
    [ProducesResponseType(200, Type = typeof(void))]
    public async Task Chat(
        [FromRoute] string appId, string modelId, string connectionName, string semanticLayerName,
        [FromBody] Models.DatabaseChat.ChatRequest request)
    {
        logger.LogInformation(
            "[{Operation}] {UserEmail}, in app {AppId} [{Message}]",
            nameof(Chat), UserEmail, appId, request.UserMessage);

        // The NDJSON content type, the X-Accel-Buffering header asking a proxy not to buffer, and
        // disabled server buffering together let each line reach the client as soon as it is
        // flushed.
        Response.ContentType = "application/x-ndjson";
        Response.Headers["X-Accel-Buffering"] = "no";
        HttpContext.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpResponseBodyFeature>()?.DisableBuffering();

        try
        {
            var model = await FindModel(appId, modelId);

            SemanticLayer? semanticLayer = null;
            Connection? connection = null;
            // With neither a connection nor a semantic layer named, the demo data source is used
            // only when the app has no connections; otherwise the user must pick one.
            if (string.IsNullOrEmpty(connectionName) && string.IsNullOrEmpty(semanticLayerName))
            {
                if ((await storage.GetConnections(appId)).Any())
                {
                    throw new ApplicationException(
                        "Select a data source.");
                }

                // The demo setting is read as "appId,semanticLayerName". "a,b" gives 2 parts and
                // works; an empty value or "a,b,c" gives another count and is reported as no data
                // source.
                var appIdWithConnection = ApplicationSettings.DemoChatDataSource;
                var parts = string.IsNullOrEmpty(appIdWithConnection)
                    ? Array.Empty<string>()
                    : appIdWithConnection.Split(',');
                if (parts.Length != 2)
                {
                    throw new ApplicationException(
                        "To use chat, add a database connection first.");
                }

                var sampleAppId = parts[0].Trim();
                var sampleSemanticLayerName = parts[1].Trim();
                semanticLayer = await storage.GetSemanticLayer(sampleAppId, sampleSemanticLayerName);
                connection = await StorageUtils.GetConnection(storage, sampleAppId, semanticLayer.ConnectionName);
            }

            // Reached when a name was supplied. A connection name takes precedence, and the
            // semantic layer is loaded only when no connection name is given.
            if (connection == null)
            {
                if (!string.IsNullOrEmpty(connectionName))
                {
                    connection = await StorageUtils.GetConnection(storage, appId, connectionName);
                }
                else
                {
                    semanticLayer = await storage.GetSemanticLayer(appId, semanticLayerName);
                    connection = await StorageUtils.GetConnection(storage, appId, semanticLayer.ConnectionName);
                }
            }

            using var dataProvider = ProviderConfig.CreateDataProvider(connection);            
            string allTablesDdl;
            // Schema text comes either from the semantic layer (curated tables and foreign keys,
            // fixed guidance, then the layer's notes) or from the full database DDL.
            if (semanticLayer != null)
            {
                allTablesDdl = dataProvider.BuildSemanticLayerDDL(semanticLayer.Tables, semanticLayer.ForeignKeys);
                // These sentences become part of the system prompt, telling the model the schema
                // is a subset and that only listed relationships are valid joins.
                allTablesDdl +=
                    "This schema reflects only the tables and columns your organization has made available to AI -- " +
                    "it is a curated subset, not the complete database. If asked about something not shown here, say so " +
                    "rather than assuming it doesn't exist in the underlying database.\n\n";

                allTablesDdl +=
                    "The foreign key relationships shown in this schema are the complete, curated set of valid join " +
                    "paths -- including relationships inferred by a human that don't exist as physical constraints in " +
                    "the database (marked with a \"SOFT RELATIONSHIP\" comment). Do not infer or construct a join " +
                    "between two tables based on matching column names, types, or naming conventions alone. If a " +
                    "question requires joining tables that have no relationship shown here, say that no valid join path " +
                    "is defined rather than guessing one.\n\n";

                if (!string.IsNullOrEmpty(semanticLayer.Notes))
                    allTablesDdl += semanticLayer.Notes + "\n\n";
            }
            else
            {
                // Full DDL is cached per app and connection name for LOCKOUT_PERIOD seconds, so
                // database schema changes reach chat only after the entry expires.
                var cacheKey = "allTablesDdl:" + appId + ":" + connectionName;
                allTablesDdl = await cache.Get(cacheKey);
                if (allTablesDdl == null)
                {
                    allTablesDdl = await dataProvider.GetAllTablesDDL();
                    await cache.Set(cacheKey, allTablesDdl, LOCKOUT_PERIOD);
                }
            }

            var systemPrompt = AiChatProvider.BuildSystemPrompt(dataProvider.GetRdbmsName(), allTablesDdl);
            // Each bubble the provider produces goes straight to WriteLineAsync.
            var sink = new ChatBubbleSink(bubble => WriteLineAsync(bubble));

            await AiChatProvider
                .Create(model.ApiCompatibility, logger)
                .ChatAsync(model, systemPrompt, request.History, request.UserMessage, connection, sink);
        }
        catch (TaskCanceledException tcex)
        {
            // A timed-out model call surfaces as TaskCanceledException and gets a friendlier
            // message. This handler and the next must precede the general one, as C# requires for
            // more specific exception types.
            logger.LogError(
                tcex, "[{Operation}] failed for {UserEmail}",
                nameof(Chat), UserEmail);
            await WriteErrorAsync("The AI took too long to respond. Please try again.");
        }
        catch (ApplicationException ex)
        {
            logger.LogError(
                ex, "[{Operation}] failed for {UserEmail}",
                nameof(Chat), UserEmail);
            await WriteErrorAsync(ex.Message);
        }
        catch (Exception ex)
        {
            logger.LogError(
                ex, "[{Operation}] failed for {UserEmail}",
                nameof(Chat), UserEmail);
            // Unexpected errors also send their message to the client in the stream.
            await WriteErrorAsync(ex.Message);
        }
    }

    /// <summary>
    /// Serializes one object compactly, appends a newline and flushes at once. Both calls take the
    /// request-aborted token, so they are cancelled when the client disconnects.
    /// </summary>
    private async Task WriteLineAsync(object value)
    {
        var json = JsonConvert.SerializeObject(value, NdjsonSerializerSettings);
        await Response.WriteAsync(json + "\n", HttpContext.RequestAborted);
        await Response.Body.FlushAsync(HttpContext.RequestAborted);
    }

    private async Task WriteErrorAsync(string message)
    {
        // Skips writing to a response whose client is gone, since that write would be cancelled
        // again inside the catch block.
        if (HttpContext.RequestAborted.IsCancellationRequested)
        {
            return;
        }

        await WriteLineAsync(new { type = "error", text = message });
    }

    /// <summary>
    /// Returns the model's classification of the posted SQL. Any failure, including a missing or
    /// unselected model, becomes a 500 whose body is the exception message.
    /// </summary>
    [Authorize(Roles = "Builder")]
    [ProducesResponseType(200, Type = typeof(ClassifySqlResponse))]
    [HttpPost("classify-sql")]
    public async Task<ActionResult<ClassifySqlResponse>> ClassifySql(
        [FromRoute] string appId, string modelId,
        [FromBody] ClassifySqlRequest request)
    {
        logger.LogInformation(
            "[{Operation}] {UserEmail} clssified SQL in app {AppId}",
            nameof(ClassifySql), UserEmail, appId);

        try
        {
            var model = await FindModel(appId, modelId);
            var classification = await AiChatProvider
                .Create(model.ApiCompatibility, logger)
                .ClassifySqlAsync(model, request.Sql);
            return new ClassifySqlResponse { Classification = classification };
        }
        catch (Exception ex)
        {
            return StatusCode(500, ex.Message);
        }
    }

    /// <summary>
    /// Same flow as ClassifySql, returning the provider's explanation object directly.
    /// </summary>
    [Authorize(Roles = "Builder")]
    [HttpPost("explain-sql")]
    [ProducesResponseType(200, Type = typeof(SqlExplanation))]
    public async Task<ActionResult<SqlExplanation>> ExplainSql(
        [FromRoute] string appId, string modelId,
        [FromBody] ExplainSqlRequest request)
    {
        logger.LogInformation("[{Operation}] {UserEmail} explained SQL in app {AppId}", nameof(ExplainSql), UserEmail, appId);
        try
        {
            var model = await FindModel(appId, modelId);
            return await AiChatProvider.Create(model.ApiCompatibility, logger)
                .ExplainSqlAsync(model, request.Sql);
        }
        catch (Exception ex)
        {
            return StatusCode(500, ex.Message);
        }
    }

    /// <summary>
    /// With no models configured, self-hosted installs fail and other installs fall back to the
    /// metered default model, ignoring modelId. Otherwise the id is required and must match a
    /// configured model.
    /// </summary>
    private async Task<Model> FindModel(string appId, string modelId)
    {
        var modelConfigText = await storage.GetAppProperty(appId, ModelConfigVariable);
        var modelConfig = ModelConfig.FromJson(modelConfigText);
        if (modelConfig.Models == null || modelConfig.Models.Count == 0)
        {
            if (ApplicationSettings.IsSelfHosted)
                throw new ApplicationException("No AI model configured yet. Set one up in Settings.");

            return await GetDefaultModel();
        }

        if (string.IsNullOrEmpty(modelId))
            throw new ApplicationException("A model was not selected.");

        var model = modelConfig.FindModel(modelId);
        if (model == null)
            throw new ApplicationException("The selected model was not found.");

        return model;
    }

    /// <summary>
    /// Counts uses of the default model per user email, checking before incrementing: counts 0
    /// through 9 pass, so the eleventh call fails. Each successful call rewrites the counter with a
    /// fresh 86400-second expiry, so the count clears one day after the last use, not at a fixed
    /// time.
    /// </summary>
    private async Task<Model> GetDefaultModel()
    {
        var useCounterKey = "AIChatCounter:" + UserEmail;
        var value = await cache.Get(useCounterKey);
        var counter = string.IsNullOrEmpty(value) ? 0 : int.Parse(value);
        if (counter >= MAX_ATTEMPTS) {
            throw new ApplicationException(
                $"You've used your {MAX_ATTEMPTS} free questions. Add your own API key in Settings to keep chatting.");
        }

        counter++;
        await cache.Set(useCounterKey, counter.ToString(), 86400);

        // Built from application settings; the endpoint is the configured base URL with the
        // responses path appended.
        return new Model
        {
            Alias = "default",
            ApiCompatibility = ModelApiCompatibility.OpenAI,
            ApiKey = ApplicationSettings.OpenAIKey,
            Endpoint = ApplicationSettings.OpenAIUrl + "/v1/responses",
            ModelName = "gpt-6-luna",
        };
    }

    /// <summary>
    /// Wraps the snapshot with an optional password hash and stores it as UTF-8 JSON under a new
    /// 10-character id, which is returned. A blank or whitespace password stores no hash, so the id
    /// alone opens the archive.
    /// </summary>
    [Authorize(Roles = "Builder")]
    [HttpPost("archive")]
    [ProducesResponseType(200, Type = typeof(string))]
    public async Task<ActionResult<string>> SaveSnapshot(
        [FromRoute] string appId, [FromBody] Models.DatabaseChat.ChatSnapshot snapshot, string password)
    {
        logger.LogInformation(
            "[{Operation}] {UserEmail} achived chat in app {AppId}",
            nameof(SaveSnapshot), UserEmail, appId);

        try
        {
            // Version, creator and UTC round-trip timestamp are set here, overwriting whatever the
            // client sent.
            snapshot.FormatVersion = 1;
            snapshot.CreatedBy = UserEmail;
            snapshot.Timestamp = DateTime.UtcNow.ToString("o");

            var archive = new ChatArchive
            {
                Snapshot = snapshot
            };

            if (!string.IsNullOrWhiteSpace(password))
            {
                archive.PasswordHash = PasswordHasher.Create(password);
            }

            var json = Newtonsoft.Json.JsonConvert.SerializeObject(archive);
            var bytes = Encoding.UTF8.GetBytes(json);
            var snapshotId = IdUtils.Generate10CharId();
            await ChatArchiveStorage.WriteChatArchive(fileStorage, appId, snapshotId, bytes);

            return snapshotId;
        }
        catch (ApplicationException aex)
        {
            logger.LogError(
                aex, "[{Operation}] failed for {UserEmail}",
                nameof(SaveSnapshot), UserEmail);
            return BadRequest(new ErrorResult(aex));
        }
        catch (Exception ex)
        {
            logger.LogError(
                ex, "[{Operation}] failed for {UserEmail}",
                nameof(SaveSnapshot), UserEmail);
            return StatusCode(500, new ErrorResult(ex));
        }
    }

    /// <summary>
    /// Open to anonymous callers. Both ids are format-checked first, then failed password attempts
    /// are limited per app, archive and client address before the hash is checked.
    /// </summary>
    [AllowAnonymous]
    [HttpGet("snapshots/{snapshotId}")]
    [ProducesResponseType(200, Type = typeof(ChatSnapshotRetrieval))]
    public async Task<ActionResult<ChatSnapshotRetrieval>> GetSnapshot([FromRoute] string appId, [FromRoute] string snapshotId, string password)
    {
        // Clients without a known address fall back to "unknown" and so share one attempt counter
        // per archive.
        var clientIp = (HttpContext.Connection.RemoteIpAddress?.ToString()) ?? "unknown";
        logger.LogInformation(
            "[{Operation}] {ClientIP} retrieved chat snapshot {SnapshotId} in app {AppId}",
            nameof(GetSnapshot), clientIp, snapshotId, appId);

        if (!IdUtils.IsValidAppId(appId))
        {
            return BadRequest();
        }

        if (!IdUtils.IsValid10CharId(snapshotId))
        {
            return BadRequest();
        }

        try
        {
            // Once this counter reaches MAX_ATTEMPTS (10), requests get 429 until the entry
            // expires LOCKOUT_PERIOD seconds after the last counted failure.
            var rateLimitKey = $"ChatArchiveFailedAttempts:{appId}:{snapshotId}:{clientIp}";
            var currentAttemptsStr = await cache.Get(rateLimitKey);
            var attempts = string.IsNullOrEmpty(currentAttemptsStr) ? 0 : int.Parse(currentAttemptsStr);
            if (attempts >= MAX_ATTEMPTS)
            {
                logger.LogWarning(
                    "[{Operation}] rate limit exceeded for archive {ArchiveId} in app {AppId}",
                    nameof(GetSnapshot), snapshotId, appId);
                return StatusCode(429, "Too many failed attempts. Please try again later.");
            }

            ChatArchive? archive = null;
            // The hash is cached so repeated password tries don't reread the archive; on a miss
            // the archive is read once here and reused below. An archive without a password caches
            // the JSON text null, which is non-empty and deserializes back to null, so it stays
            // open.
            var passwordHashKey = "ChatArchivePasswordHash:" + appId + ":" + snapshotId;
            var passwordHashStr = await cache.Get(passwordHashKey);
            PasswordHash? passwordHash;
            if (string.IsNullOrEmpty(passwordHashStr))
            {
                var bytes = await ChatArchiveStorage.ReadChatArchive(fileStorage, appId, snapshotId);
                var json = Encoding.UTF8.GetString(bytes);
                archive = JsonConvert.DeserializeObject<ChatArchive>(json);

                passwordHash = archive.PasswordHash;
                await cache.Set(passwordHashKey, JsonConvert.SerializeObject(passwordHash), LOCKOUT_PERIOD);
            }
            else
                passwordHash = JsonConvert.DeserializeObject<PasswordHash>(passwordHashStr);

            if (passwordHash != null)
            {
                // A blank password only reports PasswordNeeded without counting, so a first visit
                // asking whether a password is needed does not move toward the lockout. Only wrong
                // non-blank passwords increment the counter.
                if (string.IsNullOrWhiteSpace(password) || !PasswordHasher.Verify(password, passwordHash))
                {
                    if (!string.IsNullOrWhiteSpace(password))
                    {
                        attempts++;
                        await cache.Set(rateLimitKey, attempts.ToString(), LOCKOUT_PERIOD);
                    }

                    return new ChatSnapshotRetrieval
                    {
                        PasswordNeeded = true
                    };
                }

                // A correct password clears the failure count for this client and archive.
                await cache.Remove(rateLimitKey);
            }

            // The archive is read here only when the hash came from the cache.
            if (archive == null) {
                var bytes = await ChatArchiveStorage.ReadChatArchive(fileStorage, appId, snapshotId);
                var json = Encoding.UTF8.GetString(bytes);
                archive = JsonConvert.DeserializeObject<ChatArchive>(json);
            }

            return new ChatSnapshotRetrieval
            {
                Snapshot = archive.Snapshot
            };
        }
        catch (ApplicationException aex)
        {
            logger.LogWarning(
                "[{Operation}] failed: [{Message}]",
                nameof(GetSnapshot), aex.Message);
            return BadRequest(new ErrorResult(aex));
        }
        catch (Exception ex)
        {
            logger.LogError(
                ex, "[{Operation}] failed",
                nameof(GetSnapshot));
            return StatusCode(500, new ErrorResult(ex));
        }
    }
}

/// <summary>
/// Request and response bodies for the classify-sql and explain-sql endpoints; Sql is passed
/// unchanged to the AI provider.
/// </summary>
public class ClassifySqlRequest
{
    public string? Sql { get; set; }
}
/// <summary>
/// Wraps the provider's classification so the endpoint returns an object with a Classification
/// property.
/// </summary>
public class ClassifySqlResponse 
{
    public SqlQueryClassification? Classification { get; set; }
}
public class ExplainSqlRequest
{
    public string? Sql { get; set; }
}
