/*
 * Puts a read-through cache in front of an IArtifactStorage backend. It covers apps,
 * authorizations, connections, dashboards, forms, queries, reports, sheets, semantic layers,
 * hosts, orgs, payments, subscriptions and user profiles. Most reads build a string key and call
 * FetchThroughCache. On a miss, the backend result is turned into a JSON string, cached for an
 * hour and then deserialized, so callers get a new object on every call. Writes go to the backend
 * first and then remove each cache key whose content the write can change, both single-item keys
 * and list keys. Artifacts with specifications are stored as entities whose Specification column
 * holds the whole object, with a few columns copied out for listing.
 */
using Microsoft.Extensions.Caching.Distributed;
using Newtonsoft.Json;
using System.ComponentModel;
using System.Text.RegularExpressions;
using Zenrilin.Auth;
using Zenrilin.Specification;
using Zenrilin.Storage;
using static Zenrilin.IdUtils;

namespace Zenrilin.Models {
    /// <summary>
    /// The only state is the backend and the cache wrapper, both set in the constructor. Every
    /// cache entry is written with DefaultCacheDurationSeconds as its duration. Keys are built by
    /// the private Get…Key helpers, and readers and writers must use the same helper for the same
    /// data.
    /// </summary>
    public class Storage : IStorage {
        /// <summary>
        /// Name of the app property that holds the hash of the app's public API key. This class
        /// stores only the hash; the plain key is returned once by ResetPublicApiKey and is not
        /// kept.
        /// </summary>
        public const string HASHED_API_KEY_PROPERTY = "HashedApiKey";
        /// <summary>
        /// All cache reads, writes and removals go through this wrapper, which the constructor
        /// builds around the injected IDistributedCache.
        /// </summary>
        private readonly CacheWrapper cache;
        private readonly IArtifactStorage artifactStorage;
        /// <summary>
        /// Used by every Set in FetchThroughCache; no key gets a different duration.
        /// </summary>
        private const int DefaultCacheDurationSeconds = 3600; // 1hr
        /// <summary>
        /// Written in place of a null backend result, so that a later Get returning this exact
        /// string counts as a cached null rather than a miss.
        /// </summary>
        private const string NullSentinel = "__NULL__"; // Marker for cached null values

        /// <summary>
        /// Generates a new key, stores only its hash and returns the plain key with the app id.
        /// Overwriting the hash makes any earlier key stop verifying. SetAppProperty evicts the
        /// cached hash, so the next VerifyPublicApiKey reads the new one instead of the cached old
        /// one.
        /// </summary>
        public async Task<PublicApiKey> ResetPublicApiKey(string appId) {
            var apiKey = ApiKeyManager.GenerateApiKey();
            var hashedApiKey = ApiKeyManager.HashApiKey(apiKey);
            await this.SetAppProperty(appId, HASHED_API_KEY_PROPERTY, hashedApiKey);

            return new PublicApiKey {
                AppId = appId,
                ApiKey = apiKey
            };
        }

        /// <summary>
        /// Reads the stored hash through the cache, so repeated checks within the hour don't reach
        /// the backend. The comparison itself is done by ApiKeyManager.VerifyApiKey.
        /// </summary>
        public async Task<bool> VerifyPublicApiKey(string appId, string apiKey) {
            var existingHashedApiKey = await this.GetAppProperty(appId, HASHED_API_KEY_PROPERTY);
            return ApiKeyManager.VerifyApiKey(apiKey, existingHashedApiKey);
        }

        public async Task SetAppProperty(string applicationId, string propertyName, string propertyValue) {
            await artifactStorage.SetAppProperty(applicationId, propertyName, propertyValue);
            // Evicting after the backend write means a copy cached before the write is dropped,
            // and the next GetAppProperty reloads the new value.
            await cache.Remove(GetAppPropertyKey(applicationId, propertyName));
        }

        /// <summary>
        /// If the backend returns null for a property, FetchThroughCache caches the sentinel. Later
        /// calls then return null without a backend call until SetAppProperty or DeleteAppProperty
        /// evicts the key.
        /// </summary>
        public async Task<string?> GetAppProperty(string applicationId, string propertyName) {
            var cacheKey = GetAppPropertyKey(applicationId, propertyName);
            return await FetchThroughCache(cacheKey, async () => {
                return await artifactStorage.GetAppProperty(applicationId, propertyName);
            });
        }

        public async Task DeleteAppProperty(string applicationId, string propertyName) {
            await artifactStorage.DeleteAppProperty(applicationId, propertyName);
            await cache.Remove(GetAppPropertyKey(applicationId, propertyName));
        }

        /// <summary>
        /// One key per app and property, as in AppProperty:a1:HashedApiKey for app a1. Neither part
        /// is normalized, so the same property name in a different case is a separate entry.
        /// </summary>
        private string GetAppPropertyKey(string applicationId, string propertyName) {
            return $"AppProperty:{applicationId}:{propertyName}";
        }

        public async Task<string> CreateApp(AuthorizationEntity authorization) {
            // The new id is written onto the caller's entity before it is stored, so the caller
            // sees the AppId and the keys evicted below are built from it.
            authorization.AppId = GenerateAppId();
            await artifactStorage.CreateAuthorization(authorization);
            // The user's app list and the new app's user list would both include this
            // authorization, so both cached lists are removed.
            await cache.Remove(GetAuthorizedAppsListKey(authorization.EmailOrDomain));
            await cache.Remove(GetAuthorizedUsersListKey(authorization.AppId));
            return authorization.AppId;
        }

        public async Task CreateAuthorization(AuthorizationEntity authorization) {
            await artifactStorage.CreateAuthorization(authorization);
            // Same evictions as CreateApp, using the AppId already on the entity instead of a
            // generated one.
            await cache.Remove(GetAuthorizedAppsListKey(authorization.EmailOrDomain));
            await cache.Remove(GetAuthorizedUsersListKey(authorization.AppId));
        }

        public async Task<IEnumerable<AuthorizationEntity>> GetAuthorizedApps(string emailOrDomain) {
            var cacheKey = GetAuthorizedAppsListKey(emailOrDomain);
            // On a miss the backend list is serialized, so the cache holds one JSON string per
            // email or domain. Whether the string came from the cache or the backend, it is
            // deserialized on every call.
            var json = await FetchThroughCache(cacheKey, async () => {
                return JsonConvert.SerializeObject(await artifactStorage.GetAuthorizedApps(emailOrDomain));
            });
            return JsonConvert.DeserializeObject<IEnumerable<AuthorizationEntity>>(json)!;
        }

        /// <summary>
        /// Same round trip as GetAuthorizedApps, keyed by application id. DeleteApp and
        /// UpdateAppSettings use it to find which users' keys to evict.
        /// </summary>
        public async Task<IEnumerable<AuthorizationEntity>> GetAuthorizedUsers(string applicationId) {
            var cacheKey = GetAuthorizedUsersListKey(applicationId);
            var json = await FetchThroughCache(cacheKey, async () => {
                return JsonConvert.SerializeObject(await artifactStorage.GetAuthorizedUsers(applicationId));
            });
            return JsonConvert.DeserializeObject<IEnumerable<AuthorizationEntity>>(json)!;
        }

        public async Task<AuthorizationEntity> GetAuthorization(string applicationId, string emailOrDomain) {
            // The key lowercases the email or domain, so lookups that differ only in case share
            // one cached entry.
            var cacheKey = GetAuthorizationKey(applicationId, emailOrDomain);
            var json = await FetchThroughCache(cacheKey, async () => {
                return JsonConvert.SerializeObject(await artifactStorage.GetAuthorization(applicationId, emailOrDomain));
            });
            return JsonConvert.DeserializeObject<AuthorizationEntity>(json)!;
        }

        public async Task DeleteAuthorization(string applicationId, string emailOrDomain) {
            await artifactStorage.DeleteAuthorization(applicationId, emailOrDomain);
            // Three keys can hold this authorization: the user's app list, the app's user list and
            // the single entry. All three are removed once the backend delete has finished.
            await cache.Remove(GetAuthorizedAppsListKey(emailOrDomain));
            await cache.Remove(GetAuthorizedUsersListKey(applicationId));
            await cache.Remove(GetAuthorizationKey(applicationId, emailOrDomain));
        }

        public async Task UpdateUserRoles(string emailOrDomain, string appId, string roles) {
            await artifactStorage.UpdateUserRoles(emailOrDomain, appId, roles);
            // Each of these three keys can hold the record whose roles changed, so the same set as
            // DeleteAuthorization is evicted.
            await cache.Remove(GetAuthorizedAppsListKey(emailOrDomain));
            await cache.Remove(GetAuthorizedUsersListKey(appId));
            await cache.Remove(GetAuthorizationKey(appId, emailOrDomain));
        }

        public async Task DeleteApp(string applicationId) {
            // The user list is read before the backend delete, because afterwards it could no
            // longer name the users whose keys must be evicted. This read may cache the list
            // itself; the final Remove below clears that copy.
            var authorizations = await GetAuthorizedUsers(applicationId);
            await artifactStorage.DeleteApp(applicationId);
            await artifactStorage.DeleteAppProperties(applicationId);
            // Of the app's property keys, only the API key hash key is removed by name here.
            await cache.Remove(GetAppPropertyKey(applicationId, HASHED_API_KEY_PROPERTY));
            // Each user's app list and authorization entry include this app, so both are removed
            // for every user found above.
            foreach (var authorization in authorizations) {
                await cache.Remove(GetAuthorizedAppsListKey(authorization.EmailOrDomain));
                await cache.Remove(GetAuthorizationKey(applicationId, authorization.EmailOrDomain));
            }
            await cache.Remove(GetAuthorizedUsersListKey(applicationId));
        }

        public async Task UpdateAppSettings(string appId, AppSettings settings) {
            // As in DeleteApp, the users are read before the change so their keys can still be
            // found and evicted afterwards.
            var authorizations = await GetAuthorizedUsers(appId);
            // Name, Description, Icon and Color are taken from settings and passed to the backend
            // as separate arguments.
            await artifactStorage.UpdateAppInfo(appId, settings.Name, settings.Description, settings.Icon, settings.Color);
            // The cached lists and entries of every user of the app are dropped, so the next read
            // loads the changed app info from the backend.
            foreach (var authorization in authorizations) {
                await cache.Remove(GetAuthorizedAppsListKey(authorization.EmailOrDomain));
                await cache.Remove(GetAuthorizationKey(appId, authorization.EmailOrDomain));
            }
            await cache.Remove(GetAuthorizedUsersListKey(appId));
        }

        private static string GetAuthorizationKey(string applicationId, string emailOrDomain) {
            return $"Authorization:{applicationId}:{emailOrDomain.ToLowerInvariant()}";
        }

        private static string GetAuthorizedAppsListKey(string emailOrDomain) {
            return $"Authorizations:{emailOrDomain.ToLowerInvariant()}";
        }

        private static string GetAuthorizedUsersListKey(string applicationId) {
            // Uses the same Authorizations: prefix as the per-user list, with the application id
            // in place of the email or domain.
            return $"Authorizations:{applicationId}";
        }

        public async Task ClearCachedConnectionList(string appId) {
            // Drops the cached connection list without touching storage, so the next
            // GetConnections reads the backend.
            await cache.Remove(GetConnectionListKey(appId));
        }

        public async Task CreateConnection(string applicationId, ConnectionData connection) {
            // The name is checked before anything is written. An invalid name throws
            // ApplicationException and leaves storage and cache unchanged.
            if (!IsValidName(connection.Name)) {
                throw new ApplicationException("Connection name is not valid.");
            }
            // The whole ConnectionData goes into Specification with the spec serializer settings.
            // Name, Type, DatabaseCreatedAt and DatabaseId are also copied into their own columns,
            // and GetConnection applies those column values on top of the spec.
            var c = new ConnectionEntity {
                Name = connection.Name,
                Type = connection.Type,
                Specification = JsonConvert.SerializeObject(connection, SpecificationSerializer.serializerSettings),
                DatabaseCreatedAt = connection.DatabaseCreatedAt,
                DatabaseId = connection.DatabaseId
            };
            await artifactStorage.CreateConnection(applicationId, c);
            // Adding a connection changes the app's cached list, so that key is removed.
            await cache.Remove(GetConnectionListKey(applicationId));
        }

        public async Task UpdateConnection(string applicationId, ConnectionData connection) {
            // The entity built here sets only Name, Type and Specification.
            var c = new ConnectionEntity {
                Name = connection.Name,
                Type = connection.Type,
                Specification = JsonConvert.SerializeObject(connection, SpecificationSerializer.serializerSettings)
            };
            await artifactStorage.UpdateConnection(applicationId, c);
            // The cached single connection is removed, so GetConnection reloads the new
            // specification.
            await cache.Remove(GetConnectionKey(applicationId, connection.Name));
        }

        public async Task<IEnumerable<ConnectionData>> GetConnections(string applicationId) {
            var cacheKey = GetConnectionListKey(applicationId);
            var json = await FetchThroughCache(cacheKey, async () => {
                return JsonConvert.SerializeObject(await artifactStorage.GetConnections(applicationId));
            });
            // List entries are rebuilt from columns only, and Specification is not deserialized.
            // Each ConnectionData therefore carries just Name, Type and DatabaseCreatedAt.
            var connectionEntities = JsonConvert.DeserializeObject<IEnumerable<ConnectionEntity>>(json)!;
            // ToList runs the projection once, so the result can be enumerated more than once
            // without rerunning the Select.
            return connectionEntities.Select(c => new ConnectionData {
                Name = c.Name,
                Type = c.Type,
                DatabaseCreatedAt = c.DatabaseCreatedAt
            }).ToList();
        }

        public async Task<ConnectionData?> GetConnection(string applicationId, string? connectionName) {
            // A null or empty name returns null before any key is built or the cache is read.
            if (string.IsNullOrEmpty(connectionName)) {
                return null;
            }
            var cacheKey = GetConnectionKey(applicationId, connectionName);
            var json = await FetchThroughCache(cacheKey, async () => {
                return JsonConvert.SerializeObject(await artifactStorage.GetConnection(applicationId, connectionName));
            });
            // Two deserializations: first the cached entity, then its Specification with the spec
            // serializer settings, which rebuilds the full ConnectionData.
            var c = JsonConvert.DeserializeObject<ConnectionEntity>(json)!;
            var connectionData = JsonConvert.DeserializeObject<ConnectionData>(c.Specification, SpecificationSerializer.serializerSettings)!;
            // Column values replace whatever the specification held for these four fields, so if
            // the two disagree the stored columns win.
            connectionData.Name = c.Name;
            connectionData.Type = c.Type;
            connectionData.DatabaseCreatedAt = c.DatabaseCreatedAt;
            connectionData.DatabaseId = c.DatabaseId;
            return connectionData;
        }

        public async Task RenameConnection(string applicationId, string oldName, string newName) {
            await artifactStorage.RenameConnection(applicationId, oldName, newName);
            // The old name's entry would describe a connection that no longer has that name, and
            // the list shows names, so both keys are removed.
            await cache.Remove(GetConnectionKey(applicationId, oldName));
            await cache.Remove(GetConnectionListKey(applicationId));
        }

        public async Task DeleteConnection(string applicationId, string connectionName) {
            await artifactStorage.DeleteConnection(applicationId, connectionName);
            await cache.Remove(GetConnectionKey(applicationId, connectionName));
            await cache.Remove(GetConnectionListKey(applicationId));
        }

        public async Task ClearDatabaseOwnership(string applicationId, string connectionName) {
            await artifactStorage.ClearDatabaseOwnership(applicationId, connectionName);
            // The backend change alters the stored connection, so its single entry and the list
            // are evicted as in DeleteConnection.
            await cache.Remove(GetConnectionKey(applicationId, connectionName));
            await cache.Remove(GetConnectionListKey(applicationId));
        }

        private string GetConnectionKey(string applicationId, string connectionName) {
            // Example: Connection:a1:Sales for connection Sales of app a1. The name is used as
            // given, so names that differ only in case get separate keys.
            return $"Connection:{applicationId}:{connectionName}";
        }

        private string GetConnectionListKey(string applicationId) {
            return $"Connections:{applicationId}";
        }

        /// <summary>
        /// The backend and the cache are fixed at construction; every other member uses both.
        /// </summary>
        public Storage(IArtifactStorage artifactStorage, IDistributedCache distributedCache) {
            this.artifactStorage = artifactStorage;
            this.cache = new CacheWrapper(distributedCache);
        }

        /// <summary>
        /// Fetches cached item from the cache, or calls the artifact storage if not found.
        /// When the value is null, it will store a sentinel value to distinguish between a cache miss and a null value.
        /// </summary>
        /// <param name="key">cache key</param>
        /// <param name="callback">callback, usually to the artifact storage implementation, to retrieve the value if not found in cache</param>
        private async Task<string?> FetchThroughCache(string key, Func<Task<string?>> callback) {

            // Only a null from the cache counts as a miss. Any other string, including an empty
            // one if the wrapper returns it, is a hit.
            var jsonResult = await cache.Get(key);
            if (jsonResult != null) {
                // The sentinel stands for a cached null, so it is turned back into null here and
                // never reaches callers.
                if (jsonResult == NullSentinel) {
                    return null;
                }
                return jsonResult;
            }

            // found nothing; call the storage and cache the result
            jsonResult = await callback();
            // Store the sentinel value when the result is null
            await cache.Set(key, jsonResult ?? NullSentinel, DefaultCacheDurationSeconds);

            // If the callback throws, Set is never reached. The failure, for example
            // ItemNotFoundException, is not cached and reaches the caller. GetHost, GetOrg and
            // similar getters rely on this to rethrow with their own message.
            return jsonResult;
        }

        public Task<SiteMessage> GetSiteMessage(string userEmail, int buildNumber) {
            // Not supported by this storage; any call throws NotSupportedException.
            throw new NotSupportedException();
        }

        public Task RegisterSite(SiteMetrics siteMetrics) {
            return Task.CompletedTask; // Nobody listens!
        }

        public Task<OtpSendResult> SendOtpEmail(string email) {
            // The OTP members here are not supported; each throws NotSupportedException without
            // using its arguments.
            throw new NotSupportedException();
        }

        public Task<OtpVerificationResult> VerifyOtpCode(string email, string otpCode) {
            throw new NotSupportedException();
        }

        public Task<OtpProfileResult> SubmitOtpProfile(string otpToken, UserProfileInfo profileInfo) {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Accepts 2 to 30 characters made of Unicode letters, combining marks, digits, hyphen,
        /// underscore and the plain space. Examples: "Sales Q1" passes, "a" fails on length, and
        /// "Sales/Q1" fails the pattern.
        /// </summary>
        public static bool IsValidName(string name) {
            if (string.IsNullOrEmpty(name))
                return false;
            // Length counts UTF-16 code units, so a character outside the Basic Multilingual Plane
            // uses two of the 30.
            if (name.Length < 2 || name.Length > 30)
                return false;

            // Regular expression to match Unicode letters, digits, regular white space, hyphens, and underscores
            Regex regex = new Regex(@"^[\p{L}\p{M}\p{N}\-_ ]*$");

            // The * in the pattern would also match an empty string, but null and empty names were
            // already rejected above.
            if (!regex.IsMatch(name))
                return false;

            return true;
        }

        public async Task CreateDashboard(string applicationId, Dashboard dashboard) {
            // The name is validated before the entity is built. The whole dashboard goes into
            // Specification, with name and description copied to columns for listing.
            if (!IsValidName(dashboard.DashboardName)) {
                throw new ApplicationException("Dashboard name is not valid.");
            }
            var d = new DashboardEntity {
                Name = dashboard.DashboardName,
                Description = dashboard.Description,
                Specification = JsonConvert.SerializeObject(dashboard, SpecificationSerializer.serializerSettings)
            };
            await artifactStorage.CreateDashboard(applicationId, d);
            // Creating a dashboard changes only the app's cached list; its single key is handled
            // by the update, rename, settings and delete paths.
            await cache.Remove(GetDashboardListKey(applicationId));
        }

        public async Task UpdateDashboard(string applicationId, Dashboard dashboard) {
            var d = new DashboardEntity {
                Name = dashboard.DashboardName,
                Description = dashboard.Description,
                Specification = JsonConvert.SerializeObject(dashboard, SpecificationSerializer.serializerSettings)
            };
            await artifactStorage.UpdateDashboard(applicationId, d);
            // The list also carries Description, which may have changed, so both the single entry
            // and the list are evicted.
            await cache.Remove(GetDashboardKey(applicationId, dashboard.DashboardName));
            await cache.Remove(GetDashboardListKey(applicationId));
        }

        public async Task<IEnumerable<Dashboard>> GetDashboards(string applicationId) {
            var cacheKey = GetDashboardListKey(applicationId);
            var json = await FetchThroughCache(cacheKey, async () => {
                return JsonConvert.SerializeObject(await artifactStorage.GetDashboards(applicationId));
            });
            var dashboardEntities = JsonConvert.DeserializeObject<IEnumerable<DashboardEntity>>(json)!;
            // The Select is lazy and runs each time the returned sequence is enumerated. Each item
            // carries only the name and description columns.
            return dashboardEntities.Select(c => new Dashboard {
                DashboardName = c.Name,
                Description = c.Description
            });
        }

        public async Task<Dashboard> GetDashboard(string applicationId, string dashboardName) {
            var cacheKey = GetDashboardKey(applicationId, dashboardName);
            var json = await FetchThroughCache(cacheKey, async () => {
                return JsonConvert.SerializeObject(await artifactStorage.GetDashboard(applicationId, dashboardName));
            });
            var dashboardEntity = JsonConvert.DeserializeObject<DashboardEntity>(json)!;
            // The full Dashboard is rebuilt from Specification alone; the name and description
            // columns are not applied on top.
            return JsonConvert.DeserializeObject<Dashboard>(dashboardEntity.Specification, SpecificationSerializer.serializerSettings)!;
        }

        public async Task RenameDashboard(string applicationId, string oldName, string newName) {
            await artifactStorage.RenameDashboard(applicationId, oldName, newName);
            // After a rename the old-name entry is stale and the list shows names, so both are
            // removed.
            await cache.Remove(GetDashboardKey(applicationId, oldName));
            await cache.Remove(GetDashboardListKey(applicationId));
        }

        public async Task UpdateDashboardSettings(string appId, string dashboardName, DashboardSettings settings) {
            await artifactStorage.UpdateDashboardSettings(appId, dashboardName, settings);
            // The backend applies the settings; both cached forms are removed, since either may
            // now differ from what is stored.
            await cache.Remove(GetDashboardKey(appId, dashboardName));
            await cache.Remove(GetDashboardListKey(appId));
        }

        public async Task DeleteDashboard(string applicationId, string dashboardName) {
            await artifactStorage.DeleteDashboard(applicationId, dashboardName);
            await cache.Remove(GetDashboardKey(applicationId, dashboardName));
            await cache.Remove(GetDashboardListKey(applicationId));
        }

        private static string GetDashboardKey(string applicationId, string dashboardName) {
            return $"Dashboard:{applicationId}:{dashboardName}";
        }

        private static string GetDashboardListKey(string applicationId) {
            return $"Dashboards:{applicationId}";
        }

        public async Task<bool> CanCreateDatabase() {
            // Database members pass straight to the backend with no caching, so every call reaches
            // storage and nothing needs evicting.
            return await artifactStorage.CanCreateDatabase();
        }

        public async Task CreateDatabase(DatabaseEntity database) {
            await artifactStorage.CreateDatabase(database);
        }

        public async Task<IEnumerable<DatabaseEntity>> GetDatabases(string createdBy) {
            return await artifactStorage.GetDatabases(createdBy);
        }

        public async Task<DatabaseEntity> GetDatabase(string databaseId) {
            return await artifactStorage.GetDatabase(databaseId);
        }

        public async Task<DatabaseEntity> GetDatabase(string createdBy, string databaseId) {
            return await artifactStorage.GetDatabase(createdBy, databaseId);
        }

        public async Task DeleteDatabase(string databaseId) {
            await artifactStorage.DeleteDatabase(databaseId);
        }

        public async Task DeleteDatabase(string createdBy, string databaseId) {
            await artifactStorage.DeleteDatabase(createdBy, databaseId);
        }

        public async Task CreateForm(string applicationId, Form form) {
            // Validated before anything is written. Specification holds the whole form, and
            // QueryName is also stored in the Query column so listing needs no deserialization.
            if (!IsValidName(form.FormName)) {
                throw new ApplicationException("Form name is not valid.");
            }
            var f = new FormEntity {
                Name = form.FormName,
                Query = form.QueryName,
                Specification = JsonConvert.SerializeObject(form, SpecificationSerializer.serializerSettings)
            };
            await artifactStorage.CreateForm(applicationId, f);
            await cache.Remove(GetFormListKey(applicationId));
        }

        public async Task UpdateForm(string applicationId, Form form) {
            var f = new FormEntity {
                Name = form.FormName,
                Query = form.QueryName,
                Specification = JsonConvert.SerializeObject(form, SpecificationSerializer.serializerSettings)
            };
            await artifactStorage.UpdateForm(applicationId, f);
            // The single entry and the list are both evicted, because the list shows the Query
            // column, which may have changed.
            await cache.Remove(GetFormKey(applicationId, form.FormName));
            await cache.Remove(GetFormListKey(applicationId));
        }

        public async Task<IEnumerable<Form>> GetForms(string applicationId) {
            var cacheKey = GetFormListKey(applicationId);
            var json = await FetchThroughCache(cacheKey, async () => {
                return JsonConvert.SerializeObject(await artifactStorage.GetForms(applicationId));
            });
            var formEntities = JsonConvert.DeserializeObject<IEnumerable<FormEntity>>(json)!;
            // Lazy projection of the Name and Query columns into Form objects; no specification is
            // read.
            return formEntities.Select(f => new Form {
                FormName = f.Name,
                QueryName = f.Query
            });
        }

        public async Task<Form> GetForm(string applicationId, string formName) {
            var cacheKey = GetFormKey(applicationId, formName);
            var json = await FetchThroughCache(cacheKey, async () => {
                return JsonConvert.SerializeObject(await artifactStorage.GetForm(applicationId, formName));
            });
            var formEntity = JsonConvert.DeserializeObject<FormEntity>(json)!;
            var form = JsonConvert.DeserializeObject<Form>(formEntity.Specification, SpecificationSerializer.serializerSettings)!;
            // Fixup runs on the newly deserialized object on every call, so the cached JSON string
            // is never changed by it.
            form.Fixup();
            return form;
        }

        public async Task RenameForm(string applicationId, string oldName, string newName) {
            await artifactStorage.RenameForm(applicationId, oldName, newName);
            // The old-name entry and the list are removed; a later GetForm under the new name
            // reads the backend.
            await cache.Remove(GetFormKey(applicationId, oldName));
            await cache.Remove(GetFormListKey(applicationId));
        }

        public async Task DeleteForm(string applicationId, string formName) {
            await artifactStorage.DeleteForm(applicationId, formName);
            await cache.Remove(GetFormKey(applicationId, formName));
            await cache.Remove(GetFormListKey(applicationId));
        }

        private static string GetFormKey(string applicationId, string formName) {
            return $"Form:{applicationId}:{formName}";
        }

        private static string GetFormListKey(string applicationId) {
            return $"Forms:{applicationId}";
        }

        /// <summary>
        /// The backend signals absence with ItemNotFoundException, which the callback turns into
        /// the string "false". That answer is cached like "true", so a missing ownership is not
        /// asked for again until AddHostAppOwnership or DeleteHostAppOwnership evicts the key. Any
        /// other exception escapes without being cached.
        /// </summary>
        public async Task<bool> DoesHostOwnApp(string hostId, string appId) {
            var cacheKey = GetHostAppKey(hostId, appId);
            var cachedValue = await FetchThroughCache(cacheKey, async () => {
                try {
                    await artifactStorage.GetHostApp(hostId, appId);
                    return "true";
                } catch (ItemNotFoundException) {
                    return "false";
                }
            });
            // Only the exact string "true" gives true; "false" and a null from the cache path both
            // give false.
            return cachedValue == "true";
        }

        public async Task AddHostAppOwnership(string hostId, string appId) {
            await artifactStorage.CreateHostApp(new HostAppEntity {
                HostId = hostId,
                AppId = appId
            });
            // Removing the key after the create clears a cached "false" left by an earlier
            // DoesHostOwnApp.
            await cache.Remove(GetHostAppKey(hostId, appId));
        }

        public async Task DeleteHostAppOwnership(string hostId, string appId) {
            await artifactStorage.DeleteHostApp(hostId, appId);
            await cache.Remove(GetHostAppKey(hostId, appId));
        }

        private static string GetHostAppKey(string hostId, string appId) {
            // Example: Host:h1,App:a1. It differs from the host record key Host:h1 by its ,App:
            // suffix.
            return $"Host:{hostId},App:{appId}";
        }

        public async Task<bool> IsHostOwner(string hostId, string userEmail) {
            var cacheKey = GetHostOwnerKey(hostId, userEmail);
            // The backend boolean is cached as the string "true" or "false". The email is used as
            // given in the key, with no lowercasing.
            var cachedValue = await FetchThroughCache(cacheKey, async () => {
                return await artifactStorage.IsHostOwner(hostId, userEmail) ? "true" : "false";
            });
            return cachedValue == "true";
        }

        public async Task<IEnumerable<string>> GetHostOwners(string hostId) {
            var cacheKey = GetHostOwnersKey(hostId);
            var json = await FetchThroughCache(cacheKey, async () => {
                // On a miss the owner list is cached as JSON under the host id, and it is
                // deserialized on every call.
                return JsonConvert.SerializeObject(await artifactStorage.GetHostOwners(hostId));
            });
            return JsonConvert.DeserializeObject<IEnumerable<string>>(json)!;
        }

        public async Task<IEnumerable<string>> GetOwnedHosts(string userEmail) {
            var cacheKey = GetOwnedHostsKey(userEmail);
            var json = await FetchThroughCache(cacheKey, async () => {
                // Reverse view of ownership, keyed by email; AddHostOwner and DeleteHostOwner keep
                // it in step with GetHostOwners.
                return JsonConvert.SerializeObject(await artifactStorage.GetOwnedHosts(userEmail));
            });
            return JsonConvert.DeserializeObject<IEnumerable<string>>(json)!;
        }

        public async Task AddHostOwner(string hostId, string userEmail) {
            await artifactStorage.CreateHostOwner(new HostOwnerEntity {
                HostId = hostId,
                Owner = userEmail
            });
            // A new owner changes three cached answers: the per-pair boolean, the host's owner
            // list and the user's host list. All three are removed.
            await cache.Remove(GetHostOwnerKey(hostId, userEmail));
            await cache.Remove(GetHostOwnersKey(hostId));
            await cache.Remove(GetOwnedHostsKey(userEmail));
        }

        public async Task DeleteHostOwner(string hostId, string userEmail) {
            await artifactStorage.DeleteHostOwner(hostId, userEmail);
            // Same three keys as AddHostOwner, removed after the backend delete.
            await cache.Remove(GetHostOwnerKey(hostId, userEmail));
            await cache.Remove(GetHostOwnersKey(hostId));
            await cache.Remove(GetOwnedHostsKey(userEmail));
        }

        private static string GetHostOwnerKey(string hostId, string userEmail) {
            return $"Host:{hostId},Owner:{userEmail}";
        }

        private static string GetHostOwnersKey(string hostId) {
            return $"HostOwners:{hostId}";
        }

        private static string GetOwnedHostsKey(string userEmail) {
            return $"OwnedHosts:{userEmail}";
        }

        public async Task CreateHost(HostEntity host) {
            await artifactStorage.CreateHost(host);
        }

        public async Task UpdateHost(HostEntity host) {
            await artifactStorage.UpdateHost(host);
            // Only the host record key is evicted by an update.
            await cache.Remove(GetHostKey(host.HostId));
        }

        public async Task<HostEntity> GetHost(string hostId) {
            try {
                var cacheKey = GetHostKey(hostId);
                var json = await FetchThroughCache(cacheKey, async () => {
                    return JsonConvert.SerializeObject(await artifactStorage.GetHost(hostId));
                });
                return JsonConvert.DeserializeObject<HostEntity>(json)!;
            } catch (ItemNotFoundException) {
                throw new ItemNotFoundException($"Host with id \"{hostId}\" was not found.");
            }
        }

        public async Task DeleteHost(string hostId) {
            await artifactStorage.DeleteHost(hostId);
            await cache.Remove(GetHostKey(hostId));
        }

        private static string GetHostKey(string hostId) {
            return $"Host:{hostId}";
        }

        public async Task CreateOrg(OrgEntity org) {
            await artifactStorage.CreateOrg(org);
        }

        public async Task UpdateOrg(OrgEntity org) {
            await artifactStorage.UpdateOrg(org);
            // Only the org record key is evicted by an update.
            await cache.Remove(GetOrgKey(org.OrgId));
        }

        public async Task<OrgEntity> GetOrg(string orgId) {
            try {
                var cacheKey = GetOrgKey(orgId);
                var json = await FetchThroughCache(cacheKey, async () => {
                    return JsonConvert.SerializeObject(await artifactStorage.GetOrg(orgId));
                });
                return JsonConvert.DeserializeObject<OrgEntity>(json)!;
            } catch (ItemNotFoundException) {
                throw new ItemNotFoundException($"Organization \"{orgId}\" was not found.");
            }
        }

        public async Task DeleteOrg(string orgId) {
            await artifactStorage.DeleteOrg(orgId);
            await cache.Remove(GetOrgKey(orgId));
        }

        private static string GetOrgKey(string orgId) {
            return $"Org:{orgId}";
        }

        public async Task AddOrgHost(OrgHostEntity orgHost) {
            await artifactStorage.AddOrgHost(orgHost);
            await cache.Remove(GetOrgIdForHostKey(orgHost.HostId)); // should always get called before GetOrgHost so no need to remove it
            // The org's host list gains the new host, so that cached list is removed.
            await cache.Remove(GetOrgHostsKey(orgHost.OrgId));
        }

        public async Task<OrgHostEntity> GetOrgHost(string hostId, string orgId) {
            try {
                var cacheKey = GetOrgHostKey(hostId, orgId);
                var json = await FetchThroughCache(cacheKey, async () => {
                    return JsonConvert.SerializeObject(await artifactStorage.GetOrgHost(hostId, orgId));
                });
                // The pair entry is cached as JSON; a not-found result is rethrown with both ids
                // in the message.
                return JsonConvert.DeserializeObject<OrgHostEntity>(json)!;
            } catch (ItemNotFoundException) {
                throw new ItemNotFoundException($"Host \"{hostId}\" for org \"{orgId}\" was not found.");
            }
        }

        public async Task<string> GetOrgIdForHost(string hostId) {
            var cacheKey = GetOrgIdForHostKey(hostId);
            try {
                // The org id is cached as a bare string rather than JSON, so nothing is
                // deserialized after the fetch.
                return await FetchThroughCache(cacheKey, async () => {
                    return await artifactStorage.GetOrgIdForHost(hostId);
                });
            } catch (ItemNotFoundException) {
                throw new ItemNotFoundException($"No organization found for host \"{hostId}\".");
            }
        }

        public async Task<List<OrgHostEntity>> GetOrgHosts(string orgId) {
            var cacheKey = GetOrgHostsKey(orgId);
            var json = await FetchThroughCache(cacheKey, async () => {
                return JsonConvert.SerializeObject(await artifactStorage.GetOrgHosts(orgId));
            });
            // Deserialized into a List rather than a lazy sequence, so the caller gets a
            // materialized collection.
            return JsonConvert.DeserializeObject<List<OrgHostEntity>>(json)!;
        }

        public async Task DeleteOrgHost(string hostId, string orgId) {
            await artifactStorage.DeleteOrgHost(hostId, orgId);
            // Three keys can hold the host and org link: the pair entry, the host's org id and the
            // org's host list. All are removed.
            await cache.Remove(GetOrgHostKey(hostId, orgId));
            await cache.Remove(GetOrgIdForHostKey(hostId));
            await cache.Remove(GetOrgHostsKey(orgId));
        }

        private static string GetOrgHostKey(string hostId, string orgId) {
            return $"OrgHost:{hostId}:{orgId}";
        }

        private static string GetOrgIdForHostKey(string hostId) {
            return $"OrgIdForHost:{hostId}";
        }

        private static string GetOrgHostsKey(string orgId) {
            return $"OrgHosts:{orgId}";
        }

        public async Task AddOrgMember(OrgMemberEntity orgMember) {
            await artifactStorage.AddOrgMember(orgMember);
            await cache.Remove(GetOrgIdForEmailKey(orgMember.Email)); // ditto
            // The org's member list gains the new member, so it is removed.
            await cache.Remove(GetOrgMembersKey(orgMember.OrgId));
        }

        public async Task UpdateOrgMember(OrgMemberEntity orgMember) {
            await artifactStorage.UpdateOrgMember(orgMember);
            // The member entry and the org's member list are the keys here that hold the updated
            // member record.
            await cache.Remove(GetOrgMemberKey(orgMember.Email, orgMember.OrgId));
            await cache.Remove(GetOrgMembersKey(orgMember.OrgId));
        }

        public async Task<OrgMemberEntity> GetOrgMember(string email, string orgId) {
            try {
                var cacheKey = GetOrgMemberKey(email, orgId);
                var json = await FetchThroughCache(cacheKey, async () => {
                    return JsonConvert.SerializeObject(await artifactStorage.GetOrgMember(email, orgId));
                });
                // Cached as JSON per email and org. A not-found result is rethrown with both
                // values in the message and is not cached.
                return JsonConvert.DeserializeObject<OrgMemberEntity>(json)!;
            } catch (ItemNotFoundException) {
                throw new ItemNotFoundException($"Org member \"{email}\" for org \"{orgId}\" was not found.");
            }
        }

        public async Task<string> GetOrgIdForUser(string email) {
            var cacheKey = GetOrgIdForEmailKey(email);
            try {
                // Like GetOrgIdForHost, the org id is cached as a bare string keyed by email.
                return await FetchThroughCache(cacheKey, async () => {
                    return await artifactStorage.GetOrgIdForUser(email);
                });
            } catch (ItemNotFoundException) {
                throw new ItemNotFoundException($"No organization found for user \"{email}\".");
            }
        }

        public async Task<List<OrgMemberEntity>> GetOrgMembers(string orgId) {
            var cacheKey = GetOrgMembersKey(orgId);
            var json = await FetchThroughCache(cacheKey, async () => {
                return JsonConvert.SerializeObject(await artifactStorage.GetOrgMembers(orgId));
            });
            return JsonConvert.DeserializeObject<List<OrgMemberEntity>>(json)!;
        }

        public async Task DeleteOrgMember(string email, string orgId) {
            await artifactStorage.DeleteOrgMember(email, orgId);
            // Removes the member entry, the email's org id and the org's member list, covering
            // every key that could still name this member.
            await cache.Remove(GetOrgMemberKey(email, orgId));
            await cache.Remove(GetOrgIdForEmailKey(email));
            await cache.Remove(GetOrgMembersKey(orgId));
        }

        private static string GetOrgMemberKey(string email, string orgId) {
            return $"OrgMember:{email}:{orgId}";
        }

        private static string GetOrgIdForEmailKey(string email) {
            return $"OrgIdForEmail:{email}";
        }

        private static string GetOrgMembersKey(string orgId) {
            return $"OrgMembers:{orgId}";
        }

        public async Task CreatePayment(PaymentEntity payment) {
            await artifactStorage.CreatePayment(payment);
            // A new payment changes the org's payment list, which is removed.
            await cache.Remove(GetOrgPaymentsKey(payment.OrgId));
        }

        public async Task<PaymentEntity> GetPayment(string orgId, string transactionId) {
            try {
                var cacheKey = GetPaymentKey(orgId, transactionId);
                var json = await FetchThroughCache(cacheKey, async () => {
                    return JsonConvert.SerializeObject(await artifactStorage.GetPayment(orgId, transactionId));
                });
                // Cached per org and transaction. ItemNotFoundException is rethrown naming both
                // and is not cached.
                return JsonConvert.DeserializeObject<PaymentEntity>(json)!;
            } catch (ItemNotFoundException) {
                throw new ItemNotFoundException($"Payment \"{transactionId}\" for org \"{orgId}\" was not found.");
            }
        }

        public async Task<List<PaymentEntity>> GetOrgPayments(string orgId) {
            var cacheKey = GetOrgPaymentsKey(orgId);
            var json = await FetchThroughCache(cacheKey, async () => {
                return JsonConvert.SerializeObject(await artifactStorage.GetOrgPayments(orgId));
            });
            // The org's payments are cached as one JSON list and deserialized into a new List on
            // each call.
            return JsonConvert.DeserializeObject<List<PaymentEntity>>(json)!;
        }

        private static string GetPaymentKey(string orgId, string transactionId) {
            return $"Payment:{orgId}:{transactionId}";
        }

        private static string GetOrgPaymentsKey(string orgId) {
            return $"Payments:{orgId}";
        }

        public async Task CreateQuery(string applicationId, Query query) {
            // Validated before writing. IsCustomQuery is derived here: a query with
            // QueryBuilderData is stored as not custom, and one without it as custom. The flag is
            // a column, so GetQueries can report it without reading the specification.
            if (!IsValidName(query.QueryName)) {
                throw new ApplicationException("Query name is not valid.");
            }
            var q = new QueryEntity {
                Name = query.QueryName,
                Connection = query.ConnectionName,
                IsCustomQuery = query.QueryBuilderData == null,
                Specification = JsonConvert.SerializeObject(query, SpecificationSerializer.serializerSettings)
            };
            await artifactStorage.CreateQuery(applicationId, q);
            await cache.Remove(GetQueryListKey(applicationId));
        }

        public async Task UpdateQuery(string applicationId, Query query) {
            // Same derivation as CreateQuery, so the IsCustomQuery column stays in step with the
            // specification after edits.
            var q = new QueryEntity {
                Name = query.QueryName,
                Connection = query.ConnectionName,
                IsCustomQuery = query.QueryBuilderData == null,
                Specification = JsonConvert.SerializeObject(query, SpecificationSerializer.serializerSettings)
            };
            await artifactStorage.UpdateQuery(applicationId, q);
            await cache.Remove(GetQueryKey(applicationId, query.QueryName));
            await cache.Remove(GetQueryListKey(applicationId));
        }

        public async Task<IEnumerable<Query>> GetQueries(string applicationId) {
            var cacheKey = GetQueryListKey(applicationId);
            var json = await FetchThroughCache(cacheKey, async () => {
                return JsonConvert.SerializeObject(await artifactStorage.GetQueries(applicationId));
            });
            var queryEntities = JsonConvert.DeserializeObject<IEnumerable<QueryEntity>>(json)!;
            // Lazy projection of columns only, including the stored IsCustomQuery flag; no
            // specification is deserialized.
            return queryEntities.Select(c => new Query {
                QueryName = c.Name,
                ConnectionName = c.Connection,
                IsCustomQuery = c.IsCustomQuery
            });
        }

        public async Task<Query> GetQuery(string applicationId, string queryName) {
            var cacheKey = GetQueryKey(applicationId, queryName);
            var json = await FetchThroughCache(cacheKey, async () => {
                return JsonConvert.SerializeObject(await artifactStorage.GetQuery(applicationId, queryName));
            });
            var queryEntity = JsonConvert.DeserializeObject<QueryEntity>(json)!;
            var query = JsonConvert.DeserializeObject<Query>(queryEntity.Specification, SpecificationSerializer.serializerSettings)!;
            // The entity's Id is copied onto the query after deserialization, so the result's Id
            // comes from the stored entity rather than from the specification.
            query.Id = queryEntity.Id;
            return query;
        }

        public async Task RenameQuery(string applicationId, string oldName, string newName) {
            await artifactStorage.RenameQuery(applicationId, oldName, newName);
            // The old-name entry and the list are removed; the new name is loaded from the backend
            // on its first read.
            await cache.Remove(GetQueryKey(applicationId, oldName));
            await cache.Remove(GetQueryListKey(applicationId));
        }

        public async Task DeleteQuery(string applicationId, string queryName) {
            await artifactStorage.DeleteQuery(applicationId, queryName);
            await cache.Remove(GetQueryKey(applicationId, queryName));
            await cache.Remove(GetQueryListKey(applicationId));
        }

        private static string GetQueryKey(string applicationId, string queryName) {
            return $"Query:{applicationId}:{queryName}";
        }

        private static string GetQueryListKey(string applicationId) {
            return $"Queries:{applicationId}";
        }

        public async Task CreateReport(string applicationId, Report report) {
            // Validated before writing. Type comes from report.GetReportType() and is stored as a
            // column, which GetReports maps back onto each listed report.
            if (!IsValidName(report.ReportName)) {
                throw new ApplicationException("Report name is not valid.");
            }
            var r = new ReportEntity {
                Name = report.ReportName,
                Query = report.QueryName,
                Type = report.GetReportType(),
                Specification = JsonConvert.SerializeObject(report, SpecificationSerializer.serializerSettings)
            };
            await artifactStorage.CreateReport(applicationId, r);
            await cache.Remove(GetReportListKey(applicationId));
        }

        public async Task UpdateReport(string applicationId, Report report) {
            var r = new ReportEntity {
                Name = report.ReportName,
                Query = report.QueryName,
                Type = report.GetReportType(),
                Specification = JsonConvert.SerializeObject(report, SpecificationSerializer.serializerSettings)
            };
            await artifactStorage.UpdateReport(applicationId, r);
            // Both keys are evicted, because the list shows the Query and Type columns, which the
            // update may have changed.
            await cache.Remove(GetReportKey(applicationId, report.ReportName));
            await cache.Remove(GetReportListKey(applicationId));
        }

        public async Task<IEnumerable<Report>> GetReports(string applicationId) {
            var cacheKey = GetReportListKey(applicationId);
            var json = await FetchThroughCache(cacheKey, async () => {
                return JsonConvert.SerializeObject(await artifactStorage.GetReports(applicationId));
            });
            var reportEntities = JsonConvert.DeserializeObject<IEnumerable<ReportEntity>>(json)!;
            // Lazy projection of the Name, Query and Type columns; no specification is read.
            return reportEntities.Select(c => new Report {
                ReportName = c.Name,
                QueryName = c.Query,
                Type = c.Type
            });
        }

        public async Task<Report> GetReport(string applicationId, string reportName) {
            var cacheKey = GetReportKey(applicationId, reportName);
            var json = await FetchThroughCache(cacheKey, async () => {
                return JsonConvert.SerializeObject(await artifactStorage.GetReport(applicationId, reportName));
            });
            var reportEntity = JsonConvert.DeserializeObject<ReportEntity>(json)!;
            var report = JsonConvert.DeserializeObject<Report>(reportEntity.Specification, SpecificationSerializer.serializerSettings)!;
            // Fixup runs on each newly deserialized report, leaving the cached string unchanged.
            report.Fixup();
            return report;
        }

        public async Task RenameReport(string applicationId, string oldName, string newName) {
            await artifactStorage.RenameReport(applicationId, oldName, newName);
            await cache.Remove(GetReportKey(applicationId, oldName));
            await cache.Remove(GetReportListKey(applicationId));
        }

        public async Task DeleteReport(string applicationId, string reportName) {
            await artifactStorage.DeleteReport(applicationId, reportName);
            await cache.Remove(GetReportKey(applicationId, reportName));
            await cache.Remove(GetReportListKey(applicationId));
        }

        private static string GetReportKey(string applicationId, string reportName) {
            return $"Report:{applicationId}:{reportName}";
        }

        private static string GetReportListKey(string applicationId) {
            return $"Reports:{applicationId}";
        }

        public async Task CreateSheet(string applicationId, Sheet sheet, string? userId) {
            // The name is checked first. Views are then split, so the shared specification holds
            // only non-private views. Private views are saved per user only when there are some
            // and a userId is given; otherwise they are not stored anywhere.
            if (!IsValidName(sheet.SheetName)) {
                throw new ApplicationException("Sheet name is not valid.");
            }

            // An views with a Private distribution (snapshot or link or otherwise) will be excluded from the shared sheet and stored separately on a per user basis.
            SplitUpViews(sheet.Views, out var publicViews, out var privateViews);
            // The public list is set on the clone, not on the sheet argument. When there are no
            // public views it is null.
            var publicSheet = sheet.ShallowClone();
            publicSheet.Views = publicViews;

            var s = new SheetEntity {
                Name = sheet.SheetName,
                Query = sheet.QueryName,
                Specification = JsonConvert.SerializeObject(publicSheet, SpecificationSerializer.serializerSettings)
            };
            // The entity returned by the backend supplies the Id that keys the per-user views.
            var result = await artifactStorage.CreateSheet(applicationId, s);
            if (privateViews != null && userId != null) {
                var privateViewsJson = JsonConvert.SerializeObject(privateViews, SpecificationSerializer.serializerSettings);
                await artifactStorage.CreateOrUpdateSheetViews(applicationId, result.Id, userId, privateViewsJson);
            }
            // The list is the only cached key that a new sheet can affect.
            await cache.Remove(GetSheetListKey(applicationId));
        }

        public async Task UpdateSheet(string applicationId, Sheet sheet, string? userId) {
            // An views with a Private distribution (snapshot or link or otherwise) will be excluded from the shared sheet and stored separately on a per user basis.
            SplitUpViews(sheet.Views, out var publicViews, out var privateViews);
            var publicSheet = sheet.ShallowClone();
            publicSheet.Views = publicViews;

            var s = new SheetEntity {
                Name = sheet.SheetName,
                Query = sheet.QueryName,
                Specification = JsonConvert.SerializeObject(publicSheet, SpecificationSerializer.serializerSettings)
            };
            // As in CreateSheet, the Id of the returned entity keys the per-user views.
            var updatedSheet = await artifactStorage.UpdateSheet(applicationId, s);
            if (userId != null) {
                // When userId is given, an empty list is written even if the user has no private
                // views, which overwrites any views saved earlier for that user.
                privateViews ??= [];
                var privateViewsJson = JsonConvert.SerializeObject(privateViews, SpecificationSerializer.serializerSettings);
                await artifactStorage.CreateOrUpdateSheetViews(applicationId, updatedSheet.Id, userId, privateViewsJson);
            }
            // The key is the same for every user, so this clears all cached copies of the shared
            // part.
            await cache.Remove(GetSheetKey(applicationId, sheet.SheetName)); // remove cache unilaterally to push the views out of sync
            if (userId != null) {
                // Only this user's views key is evicted, because only this user's views were
                // written.
                await cache.Remove(GetSheetViewsKey(applicationId, updatedSheet.Id, userId)); // same goes for the views cache
            }
            await cache.Remove(GetSheetListKey(applicationId));
        }

        public async Task<IEnumerable<Sheet>> GetSheets(string applicationId) {
            var cacheKey = GetSheetListKey(applicationId);
            var json = await FetchThroughCache(cacheKey, async () => {
                return JsonConvert.SerializeObject(await artifactStorage.GetSheets(applicationId));
            });
            var sheetEntities = JsonConvert.DeserializeObject<IEnumerable<SheetEntity>>(json)!;
            // Lazy projection of the Name and Query columns; views and specification are not
            // loaded.
            return sheetEntities.Select(c => new Sheet {
                SheetName = c.Name,
                QueryName = c.Query
            });
        }

        public async Task<Sheet> GetSheet(string applicationId, string sheetName, string? userId) {
            // The shared sheet cache key is the same for every user and ends in a bare colon, as in
            // "Sheet:a1:Sales:".
            var cacheKey = GetSheetKey(applicationId, sheetName);
            var json = await FetchThroughCache(cacheKey, async () => {
                return JsonConvert.SerializeObject(await artifactStorage.GetSheet(applicationId, sheetName));
            });
            // The shared part is loaded first, because its entity Id is needed to build the
            // per-user views key.
            var sheetEntity = JsonConvert.DeserializeObject<SheetEntity>(json!)!;
            var sheet = JsonConvert.DeserializeObject<Sheet>(sheetEntity.Specification, SpecificationSerializer.serializerSettings)!;

            // Without a userId the result holds only the shared views.
            if (userId != null) {
                var viewsCacheKey = GetSheetViewsKey(applicationId, sheetEntity.Id, userId);
                var viewsJson = await FetchThroughCache(viewsCacheKey, async () => {
                    // A user with no saved views gets an empty string rather than null, so the
                    // empty string, not the sentinel, is what gets passed to Set.
                    return await artifactStorage.GetSheetViews(applicationId, sheetEntity.Id, userId) ?? string.Empty;
                });
                // An empty result means there are no private views, and nothing is added.
                if (!string.IsNullOrEmpty(viewsJson)) {
                    var privateViews = JsonConvert.DeserializeObject<List<SheetView>>(viewsJson, SpecificationSerializer.serializerSettings)!;
                    // Views may be null after deserialization, for example when the sheet was
                    // saved without public views. The list is created so that private views can be
                    // appended after the shared ones.
                    sheet.Views ??= [];
                    sheet.Views.AddRange(privateViews);
                }
            }
            // Fixup runs after the merge, so it sees shared and private views together.
            sheet.Fixup();
            return sheet;
        }

        public async Task RenameSheet(string applicationId, string oldName, string newName, string? userId) {
            await artifactStorage.RenameSheet(applicationId, oldName, newName);
            // The shared key for the old name and the list are removed. Per-user views keys use
            // the sheet Id, not the name, so they are left as they are.
            await cache.Remove(GetSheetKey(applicationId, oldName));
            await cache.Remove(GetSheetListKey(applicationId));
        }

        public async Task DeleteSheet(string applicationId, string sheetName, string? userId) {
            await artifactStorage.DeleteSheet(applicationId, sheetName);
            // The shared entry and the list are removed after the backend delete.
            await cache.Remove(GetSheetKey(applicationId, sheetName));
            await cache.Remove(GetSheetListKey(applicationId));
        }

        /// <summary>
        /// Both outputs start as null, and a list is created only when the first view of its kind
        /// is seen, so null means none of that kind rather than an empty list. Example: views typed
        /// Private, another type, then Private give privateViews with 2 and publicViews with 1. A
        /// null or empty input leaves both null.
        /// </summary>
        private static void SplitUpViews(List<SheetView>? sheetViews, out List<SheetView>? publicViews, out List<SheetView>? privateViews) {
            publicViews = null;
            privateViews = null;
            if (sheetViews != null) {
                foreach (var view in sheetViews) {
                    if (view.ViewType == SheetViewType.Private) {
                        privateViews ??= [];
                        privateViews.Add(view);
                    } else {
                        publicViews ??= [];
                        publicViews.Add(view);
                    }
                }
            }
        }

        private static string GetSheetKey(string applicationId, string sheetName) {
            return $"Sheet:{applicationId}:{sheetName}:";
        }

        /// <summary>
        /// One entry per app, sheet id and user, as in SheetViews:a1:s9:u1. It is built from the
        /// sheet's Id rather than its name, so a rename does not change it.
        /// </summary>
        public static string GetSheetViewsKey(string applicationId, string sheetId, string userId) {
            return $"SheetViews:{applicationId}:{sheetId}:{userId}";
        }

        private static string GetSheetListKey(string applicationId) {
            return $"Sheets:{applicationId}";
        }       

        public async Task CreateSubscription(SubscriptionEntity subscription) {
            await artifactStorage.CreateSubscription(subscription);
            // A new subscription changes the org's subscription list, which is removed.
            await cache.Remove(GetOrgSubscriptionsKey(subscription.OrgId));
        }

        public async Task UpdateSubscription(SubscriptionEntity subscription) {
            await artifactStorage.UpdateSubscription(subscription);
            // The single entry and the org list both hold the subscription record, so both are
            // evicted.
            await cache.Remove(GetSubscriptionKey(subscription.OrgId, subscription.SubscriptionId));
            await cache.Remove(GetOrgSubscriptionsKey(subscription.OrgId));
        }

        public async Task<SubscriptionEntity> GetSubscription(string orgId, string subscriptionId) {
            try {
                var cacheKey = GetSubscriptionKey(orgId, subscriptionId);
                var json = await FetchThroughCache(cacheKey, async () => {
                    return JsonConvert.SerializeObject(await artifactStorage.GetSubscription(orgId, subscriptionId));
                });
                // Cached per org and subscription. A not-found result is rethrown naming both and
                // is not cached.
                return JsonConvert.DeserializeObject<SubscriptionEntity>(json)!;
            } catch (ItemNotFoundException) {
                throw new ItemNotFoundException($"Subscription \"{subscriptionId}\" for org \"{orgId}\" was not found.");
            }
        }

        public async Task<List<SubscriptionEntity>> GetOrgSubscriptions(string orgId) {
            var cacheKey = GetOrgSubscriptionsKey(orgId);
            var json = await FetchThroughCache(cacheKey, async () => {
                return JsonConvert.SerializeObject(await artifactStorage.GetOrgSubscriptions(orgId));
            });
            // The org's subscriptions are cached as one JSON list and deserialized into a new List
            // on each call.
            return JsonConvert.DeserializeObject<List<SubscriptionEntity>>(json)!;
        }

        public async Task DeleteSubscription(string orgId, string subscriptionId) {
            await artifactStorage.DeleteSubscription(orgId, subscriptionId);
            // Removes the single entry and the org list after the backend delete.
            await cache.Remove(GetSubscriptionKey(orgId, subscriptionId));
            await cache.Remove(GetOrgSubscriptionsKey(orgId));
        }

        private static string GetSubscriptionKey(string orgId, string subscriptionId) {
            return $"Subscription:{orgId}:{subscriptionId}";
        }

        private static string GetOrgSubscriptionsKey(string orgId) {
            return $"Subscriptions:{orgId}";
        }

        public async Task<UserProfileEntity> GetOrCreateUserProfile(string email, string fullName, string identityProvider, string identityProviderUserId) {
            var cacheKey = GetUserProfileKey(email);
            // GetUserProfileByEmail serializes a missing profile as the JSON text null. That is a
            // string, not a null reference, so it is cached as is. This check removes such an
            // entry, so the backend call below can create the profile instead of the cached null
            // being returned.
            if (await cache.Get(cacheKey) == "null") {
                await cache.Remove(cacheKey);
            }
            var json = await FetchThroughCache(cacheKey, async () => {
                // The profile the backend gets or creates is cached under the same key that
                // GetUserProfileByEmail reads.
                return JsonConvert.SerializeObject(await artifactStorage.GetOrCreateUserProfile(email, fullName, identityProvider, identityProviderUserId));
            });
            return JsonConvert.DeserializeObject<UserProfileEntity>(json)!;
        }

        public async Task<UserProfileEntity?> GetUserProfileByEmail(string email) {
            var cacheKey = GetUserProfileKey(email);
            var json = await FetchThroughCache(cacheKey, async () => {
                return JsonConvert.SerializeObject(await artifactStorage.GetUserProfileByEmail(email));
            });
            // A cached JSON null deserializes to null here, and that null is returned to the
            // caller as a missing profile.
            return JsonConvert.DeserializeObject<UserProfileEntity>(json);
        }

        public async Task UpdateLastLoginDate(string email) {
            await artifactStorage.UpdateLastLoginDate(email);
            // Logging in changes the stored profile, so the cached copy is removed and reloaded on
            // the next read.
            await cache.Remove(GetUserProfileKey(email));
        }

        public async Task SetUserProfileDisabled(string email, bool isDisabled) {
            // The disabled flag is part of the stored profile, so the cached copy is evicted and
            // the next read sees the new flag.
            await artifactStorage.SetUserProfileDisabled(email, isDisabled);
            await cache.Remove(GetUserProfileKey(email));
        }

        private static string GetUserProfileKey(string email) {
            return $"UserProfile:{email.Trim().ToLowerInvariant()}";
        }

        #region Semantic Layers

        public async Task CreateSemanticLayer(string applicationId, SemanticLayer semanticLayer)
        {
            // Validated before anything is written. Specification holds the whole layer, with the
            // connection name copied into a column for listing.
            if (!IsValidName(semanticLayer.SemanticLayerName))
                throw new ApplicationException("Semantic layer name is not valid.");

            var entity = new SemanticLayerEntity
            {
                Name = semanticLayer.SemanticLayerName,
                Connection = semanticLayer.ConnectionName,
                Specification = JsonConvert.SerializeObject(semanticLayer, SpecificationSerializer.serializerSettings)
            };

            await artifactStorage.CreateSemanticLayer(applicationId, entity);
            await cache.Remove(GetSemanticLayerListKey(applicationId));
        }

        public async Task UpdateSemanticLayer(string applicationId, SemanticLayer semanticLayer)
        {
            var entity = new SemanticLayerEntity
            {
                Name = semanticLayer.SemanticLayerName,
                Connection = semanticLayer.ConnectionName,
                Specification = JsonConvert.SerializeObject(semanticLayer, SpecificationSerializer.serializerSettings)
            };

            await artifactStorage.UpdateSemanticLayer(applicationId, entity);
            // The single entry and the list are evicted, because the list shows ConnectionName,
            // which may have changed.
            await cache.Remove(GetSemanticLayerKey(applicationId, semanticLayer.SemanticLayerName));
            await cache.Remove(GetSemanticLayerListKey(applicationId));
        }

        public async Task<IEnumerable<SemanticLayer>> GetSemanticLayers(string applicationId)
        {
            // Same pattern as the other lists in one expression: fetch the JSON through the cache,
            // deserialize the entities, then lazily project Name and Connection into SemanticLayer
            // objects.
            return JsonConvert.DeserializeObject<IEnumerable<SemanticLayerEntity>>(
                await FetchThroughCache(
                    GetSemanticLayerListKey(applicationId),
                    async () =>
                    {
                        var semanticLayers = await artifactStorage.GetSemanticLayers(applicationId);
                        return JsonConvert.SerializeObject(semanticLayers);
                    }
                )
            ).Select((c) =>
            {
                return new SemanticLayer
                {
                    SemanticLayerName = c.Name,
                    ConnectionName = c.Connection
                };
            });
        }

        public async Task<SemanticLayer> GetSemanticLayer(string applicationId, string semanticLayerName)
        {
            string semanticLayerKey = GetSemanticLayerKey(applicationId, semanticLayerName);

            // The cached entity is deserialized first, and its Specification then gives the full
            // SemanticLayer with the spec serializer settings.
            var entity = JsonConvert.DeserializeObject<SemanticLayerEntity>(
                await FetchThroughCache(
                    semanticLayerKey,
                    async () =>
                    {
                        var semanticLayer = await artifactStorage.GetSemanticLayer(applicationId, semanticLayerName);
                        return JsonConvert.SerializeObject(semanticLayer);
                    }
                )
            );

            return JsonConvert.DeserializeObject<SemanticLayer>(entity.Specification, SpecificationSerializer.serializerSettings)!;
        }

        public async Task RenameSemanticLayer(string applicationId, string oldName, string newName)
        {
            // The new name must pass IsValidName before storage is touched, so an invalid name
            // throws with nothing renamed.
            if (!IsValidName(newName))
                throw new ApplicationException("Semantic layer name is not valid.");

            await artifactStorage.RenameSemanticLayer(applicationId, oldName, newName);

            // The old-name entry and the list are removed; the new name is loaded from the backend
            // on its first read.
            await cache.Remove(GetSemanticLayerKey(applicationId, oldName));
            await cache.Remove(GetSemanticLayerListKey(applicationId));
        }

        public async Task DeleteSemanticLayer(string applicationId, string semanticLayerName)
        {
            await artifactStorage.DeleteSemanticLayer(applicationId, semanticLayerName);

            // Removes the single entry and the list after the backend delete.
            await cache.Remove(GetSemanticLayerKey(applicationId, semanticLayerName));
            await cache.Remove(GetSemanticLayerListKey(applicationId));
        }

        private static string GetSemanticLayerKey(string applicationId, string semanticLayerName)
        {
            // Example: SemanticLayer:a1:Sales. The name is used as given, so different casing
            // makes separate keys.
            return $"SemanticLayer:{applicationId}:{semanticLayerName}";
        }

        private static string GetSemanticLayerListKey(string applicationId)
        {
            return $"SemanticLayers:{applicationId}";
        }

        #endregion

        /// <summary>
        /// Not supported by this storage; both arguments are ignored and NotSupportedException is
        /// thrown.
        /// </summary>
        public Task SetupDemoArtifacts(string appId, bool isReportr)
        {
            throw new NotSupportedException();
        }
    }
}
