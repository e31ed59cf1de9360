/*
 * Fronts the artifact store with a read-through distributed cache. It covers apps, API keys,
 * authorizations, connections, dashboards, forms, queries, reports, sheets, hosts, orgs, payments,
 * subscriptions and user profiles. Reads go through FetchThroughCache, which returns the cached
 * string for a key or calls the store and caches what the callback returns; most getters serialize
 * the store result to JSON in that callback and deserialize it again on the way out. Writes that
 * touch cached data call the store first, then remove every key whose value the write can change,
 * so the next read reloads. Database operations bypass the cache.
 */
#region using

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Distributed;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Zenrilin.Auth;
using Zenrilin.Specification;
using Zenrilin.Storage;
#endregion


namespace Zenrilin.Models
{
    /// <summary>
    /// Implements IStorage by delegating persistence to an IArtifactStorage and caching read
    /// results as strings under keys built by one private helper per artifact kind. A cached value
    /// stays in place until its key is removed or the TTL passed to cache.Set runs out. Any new
    /// write path must therefore remove every key that the related getters fill.
    /// </summary>
    public class Storage : IStorage
    {
        /// <summary>
        /// Name of the app property that holds the hashed public API key. ResetPublicApiKey writes
        /// it, VerifyPublicApiKey reads it, and DeleteApp drops its cache entry.
        /// </summary>
        public const string HASHED_API_KEY_PROPERTY = "HashedApiKey";


        #region Private Fields


        /// <summary>
        /// Built in the constructor around the injected IDistributedCache; every Get, Set and
        /// Remove in this class goes through it.
        /// </summary>
        private readonly CacheWrapper cache;
        /// <summary>
        /// Backing store for all data: every cache miss and every write ends up here.
        /// </summary>
        private readonly IArtifactStorage artifactStorage;
        /// <summary>
        /// FetchThroughCache passes this value as the TTL with every entry it stores; no caller
        /// chooses its own.
        /// </summary>
        private const int DefaultCacheDurationSeconds = 3600; // Default TTL when not specified: 1 hour
        /// <summary>
        /// Cached in place of a null callback result so that a miss on the store is remembered, and
        /// turned back into null on read. Only callbacks that return a raw string can produce null,
        /// because serializing a null object yields the text "null" instead.
        /// </summary>
        private const string NullSentinel = "__NULL__";
        #endregion


        #region Connection Methods


        /// <summary>
        /// Generates a new key, stores only its hash under HASHED_API_KEY_PROPERTY and returns the
        /// plain key. This method keeps no copy of the plain key, so the returned value is the
        /// caller's only chance to see it. The previous hash for the app is overwritten.
        /// </summary>
        public async Task<PublicApiKey> ResetPublicApiKey(string appId)
        {
            string apiKey = ApiKeyManager.GenerateApiKey();
            string hashedApiKey = ApiKeyManager.HashApiKey(apiKey);

            // Going through SetAppProperty rather than the store directly also removes the cached
            // hash, so VerifyPublicApiKey compares against the new hash on its next call.
            await SetAppProperty(appId, HASHED_API_KEY_PROPERTY, hashedApiKey);

            return new PublicApiKey { AppId = appId, ApiKey = apiKey };
        }

        /// <summary>
        /// Reads the stored hash through the cache and lets ApiKeyManager compare it with the
        /// presented key; if the store returns no value, null is passed on as the hash.
        /// </summary>
        public async Task<bool> VerifyPublicApiKey(string appId, string apiKey)
        {
            var hashedApiKey = await GetAppProperty(appId, HASHED_API_KEY_PROPERTY);

            return ApiKeyManager.VerifyApiKey(apiKey, hashedApiKey);
        }

        /// <summary>
        /// Writes to the store, then removes the cache entry. Removing first would let a concurrent
        /// GetAppProperty cache the old value again before the write lands.
        /// </summary>
        public async Task SetAppProperty(string applicationId, string propertyName, string propertyValue)
        {
            await artifactStorage.SetAppProperty(applicationId, propertyName, propertyValue);

            await cache.Remove(GetAppPropertyKey(applicationId, propertyName));
        }

        /// <summary>
        /// Caches the property as a raw string, not JSON, so a missing property comes back from the
        /// store as null and is cached as NullSentinel. Example: the first read of an unset
        /// property calls the store, stores "__NULL__" and returns null; a second read returns null
        /// from the cache without calling the store.
        /// </summary>
        public async Task<string> GetAppProperty(string applicationId, string propertyName)
        {
            return await FetchThroughCache(
                GetAppPropertyKey(applicationId, propertyName),
                async () => {
                    return await artifactStorage.GetAppProperty(applicationId, propertyName);
                }
            );
        }

        /// <summary>
        /// Deletes the property, then drops its cached value so the next read goes to the store
        /// again.
        /// </summary>
        public async Task DeleteAppProperty(string applicationId, string propertyName)
        {
            await artifactStorage.DeleteAppProperty(applicationId, propertyName);

            await cache.Remove(GetAppPropertyKey(applicationId, propertyName));
        }

        /// <summary>
        /// Both parts are used exactly as given, so property names are case-sensitive within the
        /// key, e.g. "AppProperty:a1:HashedApiKey".
        /// </summary>
        private string GetAppPropertyKey(string applicationId, string propertyName)
        {
            return $"AppProperty:{applicationId}:{propertyName}";
        }

        /// <summary>
        /// Assigns a freshly generated id to the passed entity, so the caller's object carries the
        /// new AppId after the call, then stores it as an authorization. The user's app list is
        /// cleared so the new app appears in it. Clearing the new app's user list also drops
        /// anything cached under that id before.
        /// </summary>
        public async Task<string> CreateApp(AuthorizationEntity authorization)
        {
            authorization.AppId = IdUtils.GenerateAppId();

            await artifactStorage.CreateAuthorization(authorization);

            await cache.Remove(GetAuthorizedAppsListKey(authorization.EmailOrDomain));
            await cache.Remove(GetAuthorizedUsersListKey(authorization.AppId));

            return authorization.AppId;
        }

        /// <summary>
        /// Adds an authorization to an existing app and clears both lists it belongs to: the user's
        /// or domain's apps and the app's users.
        /// </summary>
        public async Task CreateAuthorization(AuthorizationEntity authorization)
        {
            await artifactStorage.CreateAuthorization(authorization);

            await cache.Remove(GetAuthorizedAppsListKey(authorization.EmailOrDomain));
            await cache.Remove(GetAuthorizedUsersListKey(authorization.AppId));
        }

        /// <summary>
        /// The store result is serialized into the cache and deserialized on every call, so each
        /// caller gets new objects. A null from the store is cached as the JSON text "null" and
        /// comes back as null.
        /// </summary>
        public async Task<IEnumerable<AuthorizationEntity>> GetAuthorizedApps(string emailOrDomain)
        {
            return JsonConvert.DeserializeObject<IEnumerable<AuthorizationEntity>>(
                await FetchThroughCache(
                    GetAuthorizedAppsListKey(emailOrDomain),
                    async () => {
                        var authorizations = await artifactStorage.GetAuthorizedApps(
                            emailOrDomain);

                        return JsonConvert.SerializeObject(authorizations);
                    }
                )
            );
        }

        /// <summary>
        /// Same round trip as GetAuthorizedApps, keyed by the app id, which is used without
        /// trimming or lowercasing.
        /// </summary>
        public async Task<IEnumerable<AuthorizationEntity>> GetAuthorizedUsers(string applicationId)
        {
            return JsonConvert.DeserializeObject<IEnumerable<AuthorizationEntity>>(
                await FetchThroughCache(
                    GetAuthorizedUsersListKey(applicationId),
                    async () => {
                        var authorizations = await artifactStorage.GetAuthorizedUsers(
                            applicationId);

                        return JsonConvert.SerializeObject(authorizations);
                    }
                )
            );
        }

        public async Task<AuthorizationEntity> GetAuthorization(string applicationId, string emailOrDomain)
        {
            string key = GetAuthorizationKey(applicationId, emailOrDomain);

            return JsonConvert.DeserializeObject<AuthorizationEntity>(
                await FetchThroughCache(
                    key,
                    async () => {
                        var authorization = await artifactStorage.GetAuthorization(applicationId, emailOrDomain);

                        return JsonConvert.SerializeObject(authorization);
                    }
                )
            );
        }

        /// <summary>
        /// Clears all three keys that can hold this authorization: the user's app list, the app's
        /// user list and the single entry.
        /// </summary>
        public async Task DeleteAuthorization(string applicationId, string emailOrDomain)
        {
            await artifactStorage.DeleteAuthorization(applicationId, emailOrDomain);

            await cache.Remove(GetAuthorizedAppsListKey(emailOrDomain));
            await cache.Remove(GetAuthorizedUsersListKey(applicationId));
            await cache.Remove(GetAuthorizationKey(applicationId, emailOrDomain));
        }

        /// <summary>
        /// Writes the new roles string and clears the same three keys as DeleteAuthorization, so
        /// both lists and the single entry reload with the new roles. Note the argument order:
        /// emailOrDomain comes first here but second in GetAuthorizationKey.
        /// </summary>
        public async Task UpdateUserRoles(string emailOrDomain, string appId, string roles)
        {
            await artifactStorage.UpdateUserRoles(emailOrDomain, appId, roles);

            await cache.Remove(GetAuthorizedAppsListKey(emailOrDomain));
            await cache.Remove(GetAuthorizedUsersListKey(appId));
            await cache.Remove(GetAuthorizationKey(appId, emailOrDomain));
        }

        public async Task DeleteApp(string applicationId)
        {
            // The authorized users are read while the app still exists, because their emails are
            // needed to build the per-user keys cleared below. This read may itself be served from
            // the cache.
            var authorizations = await GetAuthorizedUsers(applicationId);

            // Delete from storage BEFORE touching cache — prevents a pending background
            // write from re-populating stale data after we invalidate it.
            await artifactStorage.DeleteApp(applicationId);
            await artifactStorage.DeleteAppProperties(applicationId);
            // Drops the cached key hash so VerifyPublicApiKey for this app reloads from the store
            // instead of using the old hash.
            await cache.Remove(GetAppPropertyKey(applicationId, HASHED_API_KEY_PROPERTY));

            // For each user that had access, removes the user's cached app list and their single
            // authorization entry for this app, so the deleted app disappears from what they read.
            foreach (var authorization in authorizations)
            {
                await cache.Remove(GetAuthorizedAppsListKey(authorization.EmailOrDomain));
                await cache.Remove(GetAuthorizationKey(applicationId, authorization.EmailOrDomain));
            }

            // The app's own user list, the one read at the top of this method, is removed last.
            await cache.Remove(GetAuthorizedUsersListKey(applicationId));
        }

        /// <summary>
        /// Writes name, description, icon and color to the store, then clears every cached
        /// authorization entry and list for the app's users, using the same read-first, clear-after
        /// pattern as DeleteApp, so the next read for any of them reloads from the store.
        /// </summary>
        public async Task UpdateAppSettings(string appId, AppSettings settings)
        {
            var authorizations = await GetAuthorizedUsers(appId);

            await artifactStorage.UpdateAppInfo(appId,
                settings.Name,
                settings.Description,
                settings.Icon,
                settings.Color);

            foreach (var authorization in authorizations)
            {
                await cache.Remove(GetAuthorizedAppsListKey(authorization.EmailOrDomain));
                await cache.Remove(GetAuthorizationKey(appId, authorization.EmailOrDomain));
            }

            await cache.Remove(GetAuthorizedUsersListKey(appId));
        }

        private static string GetAuthorizationKey(string applicationId, string emailOrDomain)
        {
            return $"Authorization:{applicationId}:{emailOrDomain.Trim().ToLowerInvariant()}";
        }

        /// <summary>
        /// Normalizes the email or domain the same way as GetAuthorizationKey, so a write with
        /// differently cased input still clears the entry that a read created.
        /// </summary>
        private static string GetAuthorizedAppsListKey(string emailOrDomain)
        {
            return $"Authorizations:{emailOrDomain.Trim().ToLowerInvariant()}";
        }

        /// <summary>
        /// Uses the app id unchanged, with no trimming or lowercasing.
        /// </summary>
        private static string GetAuthorizedUsersListKey(string applicationId)
        {
            return $"Authorizations:{applicationId}";
        }

        /// <summary>
        /// Forces the next GetConnections to reload the app's connection list; single-connection
        /// entries are left in place.
        /// </summary>
        public async Task ClearCachedConnectionList(string appId)
        {
            await cache.Remove(GetConnectionListKey(appId));
        }

        /// <summary>
        /// Rejects an invalid name before touching the store. The whole ConnectionData is
        /// serialized into Specification, while name, type and database fields are also copied to
        /// their own entity fields, which lets GetConnections build its list without parsing the
        /// specification.
        /// </summary>
        public async Task CreateConnection(string applicationId, ConnectionData connection)
        {
            if (!Validations.IsValidArtifactName(connection.Name))
            {
                throw new ApplicationException("Connection name is not valid.");
            }

            var entity = new ConnectionEntity()
            {
                Name = connection.Name,
                Type = connection.Type,
                Specification = JsonConvert.SerializeObject(connection, SpecificationSerializer.serializerSettings),
                DatabaseCreatedAt = connection.DatabaseCreatedAt,
                DatabaseId = connection.DatabaseId
            };

            await artifactStorage.CreateConnection(applicationId, entity);
            await cache.Remove(GetConnectionListKey(applicationId));
        }

        /// <summary>
        /// Stores an entity built from the new data with only Name, Type and Specification set. The
        /// entry under the connection's current name is then removed, so GetConnection reparses the
        /// new specification.
        /// </summary>
        public async Task UpdateConnection(string applicationId, ConnectionData connection)
        {
            var entity = new ConnectionEntity()
            {
                Name = connection.Name,
                Type = connection.Type,
                Specification = JsonConvert.SerializeObject(connection, SpecificationSerializer.serializerSettings)
            };

            await artifactStorage.UpdateConnection(applicationId, entity);

            await cache.Remove(GetConnectionKey(applicationId, connection.Name));
        }

        // Note: this is a "lightweight" version of GetConnection that doesn't return the
        // connection password. The intent is to allow Zenrilin users that don't have the
        // edit connection privilege to get a list of connection names. Users that are
        // able to edit the connection will call the other GetConnection overload.
        //
        // Do not remove the password from the connection specification that is stored
        // in the artifact storage because it is needed by reports that use the connection.
        public async Task<IEnumerable<ConnectionData>> GetConnections(string applicationId)
        {
            // The list is cached as whole ConnectionEntity objects, as the store returned them,
            // and projected on each call to name, type and DatabaseCreatedAt. ToList runs the
            // projection once, so the caller gets a fixed list rather than a lazy sequence.
            return JsonConvert.DeserializeObject<IEnumerable<ConnectionEntity>>(
                await FetchThroughCache(
                    GetConnectionListKey(applicationId),
                    async () => {
                        return JsonConvert.SerializeObject(
                            await artifactStorage.GetConnections(applicationId)
                        );
                    }
                )
            ).Select((c) => {
                return new ConnectionData
                {
                    Name = c.Name,
                    Type = c.Type,
                    DatabaseCreatedAt = c.DatabaseCreatedAt
                    // no credentials
                };
            }).ToList();
        }

        /// <summary>
        /// Returns the full connection, specification included, for one name. The entity is cached
        /// as JSON and parsed twice per call: once into ConnectionEntity and once from its
        /// Specification into ConnectionData.
        /// </summary>
        public async Task<ConnectionData> GetConnection(string applicationId, string connectionName)
        {
            if (string.IsNullOrEmpty(connectionName))
            {
                // If the name is null return null instead of causing an exception.
                return null;
            }

            string connectionKey = GetConnectionKey(applicationId, connectionName);

            var c = JsonConvert.DeserializeObject<ConnectionEntity>(
                await FetchThroughCache(
                    connectionKey,
                    async () => {
                        return JsonConvert.SerializeObject(
                            await artifactStorage.GetConnection(applicationId, connectionName));
                    }
                )
            );

            // Uses the same serializer settings that CreateConnection and UpdateConnection used to
            // write the specification, so it reads back what they wrote.
            var connection = JsonConvert.DeserializeObject<ConnectionData>(c.Specification, SpecificationSerializer.serializerSettings)!;

            // The entity was serialized at write time, so these fields may be stale if columns were
            // added after that value was written. Always override with the column values.
            connection.Name = c.Name;
            connection.Type = c.Type;
            connection.DatabaseCreatedAt = c.DatabaseCreatedAt;
            connection.DatabaseId = c.DatabaseId;

            return connection;
        }

        /// <summary>
        /// Validates only the new name. After the store renames the connection, the old name's
        /// entry and the list are cleared so neither still shows the old name.
        /// </summary>
        public async Task RenameConnection(string applicationId, string oldName, string newName)
        {
            if (!Validations.IsValidArtifactName(newName))
            {
                throw new ApplicationException("Connection name is not valid.");
            }

            await artifactStorage.RenameConnection(applicationId, oldName, newName);

            await cache.Remove(GetConnectionKey(applicationId, oldName));
            await cache.Remove(GetConnectionListKey(applicationId));
        }

        /// <summary>
        /// Deletes in the store first, then removes the single entry and the app's list.
        /// </summary>
        public async Task DeleteConnection(string applicationId, string connectionName)
        {
            await artifactStorage.DeleteConnection(applicationId, connectionName);

            await cache.Remove(GetConnectionKey(applicationId, connectionName));
            await cache.Remove(GetConnectionListKey(applicationId));
        }

        /// <summary>
        /// Both the entry and the list are removed because GetConnection exposes DatabaseId and
        /// DatabaseCreatedAt, and GetConnections exposes DatabaseCreatedAt.
        /// </summary>
        public async Task ClearDatabaseOwnership(string applicationId, string connectionName)
        {
            await artifactStorage.ClearDatabaseOwnership(applicationId, connectionName);

            await cache.Remove(GetConnectionKey(applicationId, connectionName));
            await cache.Remove(GetConnectionListKey(applicationId));
        }

        /// <summary>
        /// Connection names go into the key unchanged, so it is case-sensitive; the dashboard,
        /// form, query, report and sheet keys work the same way.
        /// </summary>
        private string GetConnectionKey(string applicationId, string connectionName)
        {
            return $"Connection:{applicationId}:{connectionName}";
        }

        private string GetConnectionListKey(string applicationId)
        {
            return $"Connections:{applicationId}";
        }


        #endregion





        #region Constructor and Private Methods


        /// <summary>
        /// The cache wrapper is built here around the injected IDistributedCache rather than
        /// injected itself.
        /// </summary>
        public Storage(IArtifactStorage artifactStorage, IDistributedCache distributedCache)
        {
            this.artifactStorage = artifactStorage;
            cache = new CacheWrapper(distributedCache);
        }

        /// <summary>
        /// Cache-aside read behind every cached getter. A non-null value from cache.Get is returned
        /// as is, or as null when it equals NullSentinel. On a miss the callback loads from the
        /// store and its result is stored with DefaultCacheDurationSeconds. If the callback throws,
        /// nothing is stored and the exception reaches the caller, so a not-found error is retried
        /// on the next call. Example: a callback returning a JSON object string has that string
        /// cached and returned, while one returning null stores "__NULL__" and returns null.
        /// </summary>
        private async Task<string> FetchThroughCache(string key, Func<Task<string>> callback)
        {
            string? jsonResult = await cache.Get(key);

            if (jsonResult != null)
            {
                // The null-forgiving operator only quiets the compiler; callers really do get null
                // here when the sentinel was cached.
                return jsonResult == NullSentinel ? null! : jsonResult;
            }

            // Concurrent misses on the same key each call the store and each store a value;
            // whichever Set runs last is what stays cached.
            jsonResult = await callback();

            // Store nulls as a sentinel so that "not found" results are also cached.
            await cache.Set(key, jsonResult ?? NullSentinel, DefaultCacheDurationSeconds);

            // The value just loaded is returned, null included; callers never see the sentinel.
            return jsonResult;
        }

        #endregion

        /// <summary>
        /// This storage does not support site messages, and calling it throws
        /// NotSupportedException; SendOtpEmail, VerifyOtpCode and SubmitOtpProfile below behave the
        /// same way.
        /// </summary>
        public Task<SiteMessage?> GetSiteMessage(string userEmail, int buildNumber)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Accepts the metrics, does nothing with them and returns an already completed task.
        /// </summary>
        public Task RegisterSite(SiteMetrics siteMetrics)
        {
            return Task.CompletedTask;
        }

        public Task<OtpSendResult> SendOtpEmail(string email)
        {
            throw new NotSupportedException();
        }

        public Task<OtpVerificationResult> VerifyOtpCode(string email, string otpCode)
        {
            throw new NotSupportedException();
        }

        public Task<OtpProfileResult> SubmitOtpProfile(string otpToken, UserProfileInfo profileInfo)
        {
            throw new NotSupportedException();
        }

        #region Dashboards

        /// <summary>
        /// Validates the name before any write and stores the whole dashboard as JSON in
        /// Specification, with name and description copied to their own fields. Only the app's
        /// dashboard list is cleared.
        /// </summary>
        public async Task CreateDashboard(string applicationId, Dashboard dashboard)
        {
            if (!Validations.IsValidArtifactName(dashboard.DashboardName))
                throw new ApplicationException("Dashboard name is not valid.");

            var entity = new DashboardEntity
            {
                Name = dashboard.DashboardName,
                Description = dashboard.Description,
                Specification = JsonConvert.SerializeObject(dashboard, SpecificationSerializer.serializerSettings)
            };

            await artifactStorage.CreateDashboard(applicationId, entity);
            await cache.Remove(GetDashboardListKey(applicationId));
        }

        public async Task UpdateDashboard(string applicationId, Dashboard dashboard)
        {
            var entity = new DashboardEntity
            {
                Name = dashboard.DashboardName,
                Description = dashboard.Description,
                Specification = JsonConvert.SerializeObject(dashboard, SpecificationSerializer.serializerSettings)
            };

            // Both the single entry and the list are cleared, because the list shows the
            // description, which an update can change.
            await artifactStorage.UpdateDashboard(applicationId, entity);
            await cache.Remove(GetDashboardKey(applicationId, dashboard.DashboardName));
            await cache.Remove(GetDashboardListKey(applicationId));
        }

        /// <summary>
        /// Returns only name and description. The Select is not materialized, so each enumeration
        /// repeats the projection and builds new Dashboard objects; GetForms, GetQueries,
        /// GetReports and GetSheets behave the same way.
        /// </summary>
        public async Task<IEnumerable<Dashboard>> GetDashboards(string applicationId)
        {
            return JsonConvert.DeserializeObject<IEnumerable<DashboardEntity>>(
                await FetchThroughCache(
                    GetDashboardListKey(applicationId),
                    async () =>
                    {
                        var dashboards = await artifactStorage.GetDashboards(applicationId);
                        return JsonConvert.SerializeObject(dashboards);
                    }
                )
            ).Select(c =>
            {
                return new Dashboard
                {
                    DashboardName = c.Name,
                    Description = c.Description
                };
            });
        }

        /// <summary>
        /// Parses the cached entity and then its Specification. Unlike forms, reports and sheets,
        /// no Fixup step follows.
        /// </summary>
        public async Task<Dashboard> GetDashboard(string applicationId, string dashboardName)
        {
            string dashboardKey = GetDashboardKey(applicationId, dashboardName);

            var entity = JsonConvert.DeserializeObject<DashboardEntity>(
                await FetchThroughCache(
                    dashboardKey,
                    async () =>
                    {
                        var dashboard = await artifactStorage.GetDashboard(applicationId, dashboardName);
                        return JsonConvert.SerializeObject(dashboard);
                    }
                )
            );

            return JsonConvert.DeserializeObject<Dashboard>(entity.Specification, SpecificationSerializer.serializerSettings)!;
        }

        /// <summary>
        /// Validates only the new name, then clears the old name's entry and the list once the
        /// store has renamed the dashboard.
        /// </summary>
        public async Task RenameDashboard(string applicationId, string oldName, string newName)
        {
            if (!Validations.IsValidArtifactName(newName))
                throw new ApplicationException("Dashboard name is not valid.");

            await artifactStorage.RenameDashboard(applicationId, oldName, newName);

            await cache.Remove(GetDashboardKey(applicationId, oldName));
            await cache.Remove(GetDashboardListKey(applicationId));
        }

        /// <summary>
        /// The store applies the settings itself, so the cached entry and the list entry are both
        /// removed and reload from the store.
        /// </summary>
        public async Task UpdateDashboardSettings(string appId, string dashboardName, DashboardSettings settings)
        {
            await artifactStorage.UpdateDashboardSettings(appId, dashboardName, settings);

            await cache.Remove(GetDashboardKey(appId, dashboardName));
            await cache.Remove(GetDashboardListKey(appId));
        }

        public async Task DeleteDashboard(string applicationId, string dashboardName)
        {
            await artifactStorage.DeleteDashboard(applicationId, dashboardName);

            await cache.Remove(GetDashboardKey(applicationId, dashboardName));
            await cache.Remove(GetDashboardListKey(applicationId));
        }

        private static string GetDashboardKey(string applicationId, string dashboardName)
        {
            return $"Dashboard:{applicationId}:{dashboardName}";
        }

        private static string GetDashboardListKey(string applicationId)
        {
            return $"Dashboards:{applicationId}";
        }

        #endregion

        #region Databases

        /// <summary>
        /// This and the other database methods below pass straight through to the store with no
        /// caching, so every call reaches it.
        /// </summary>
        public async Task<bool> CanCreateDatabase()
        {
            return await artifactStorage.CanCreateDatabase();
        }

        public async Task CreateDatabase(DatabaseEntity database)
        {
            await artifactStorage.CreateDatabase(database);
        }

        public async Task<IEnumerable<DatabaseEntity>> GetDatabases(string createdBy)
        {
            return await artifactStorage.GetDatabases(createdBy);
        }

        public async Task<DatabaseEntity> GetDatabase(string databaseId)
        {
            return await artifactStorage.GetDatabase(databaseId);
        }

        public async Task<DatabaseEntity> GetDatabase(string createdBy, string databaseId)
        {
            return await artifactStorage.GetDatabase(createdBy, databaseId);
        }

        public async Task DeleteDatabase(string databaseId)
        {
            await artifactStorage.DeleteDatabase(databaseId);
        }

        public async Task DeleteDatabase(string createdBy, string databaseId)
        {
            await artifactStorage.DeleteDatabase(createdBy, databaseId);
        }

        #endregion

        #region Forms

        /// <summary>
        /// Same create pattern as dashboards. The query name used by the form is kept in its own
        /// field, so GetForms can list it without parsing the specification.
        /// </summary>
        public async Task CreateForm(string applicationId, Form form)
        {
            if (!Validations.IsValidArtifactName(form.FormName))
                throw new ApplicationException("Form name is not valid.");

            var entity = new FormEntity
            {
                Name = form.FormName,
                Query = form.QueryName,
                Specification = JsonConvert.SerializeObject(form, SpecificationSerializer.serializerSettings)
            };

            await artifactStorage.CreateForm(applicationId, entity);
            await cache.Remove(GetFormListKey(applicationId));
        }

        /// <summary>
        /// Rebuilds the entity from the form and clears both the single entry and the list, since
        /// the list shows the query name, which an update can change.
        /// </summary>
        public async Task UpdateForm(string applicationId, Form form)
        {
            var entity = new FormEntity
            {
                Name = form.FormName,
                Query = form.QueryName,
                Specification = JsonConvert.SerializeObject(form, SpecificationSerializer.serializerSettings)
            };

            await artifactStorage.UpdateForm(applicationId, entity);
            await cache.Remove(GetFormKey(applicationId, form.FormName));
            await cache.Remove(GetFormListKey(applicationId));
        }

        public async Task<IEnumerable<Form>> GetForms(string applicationId)
        {
            return JsonConvert.DeserializeObject<IEnumerable<FormEntity>>(
                await FetchThroughCache(
                    GetFormListKey(applicationId),
                    async () =>
                    {
                        var forms = await artifactStorage.GetForms(applicationId);
                        return JsonConvert.SerializeObject(forms);
                    }
                )
            ).Select((c) =>
            {
                return new Form
                {
                    FormName = c.Name,
                    QueryName = c.Query
                };
            });
        }

        /// <summary>
        /// Fixup runs after every parse, cache hits included, because the cache holds the entity
        /// JSON rather than the fixed-up form. Each call therefore returns a fresh object that it
        /// can adjust without touching the cache.
        /// </summary>
        public async Task<Form> GetForm(string applicationId, string formName)
        {
            string formKey = GetFormKey(applicationId, formName);

            var c = JsonConvert.DeserializeObject<FormEntity>(
                await FetchThroughCache(
                    formKey,
                    async () =>
                    {
                        var form = await artifactStorage.GetForm(applicationId, formName);
                        return JsonConvert.SerializeObject(form);
                    }
                )
            );

            var form = JsonConvert.DeserializeObject<Form>(c.Specification, SpecificationSerializer.serializerSettings)!;
            form.Fixup();

            return form;
        }

        /// <summary>
        /// Validates only the new name, then clears the old name's entry and the form list after
        /// the store rename.
        /// </summary>
        public async Task RenameForm(string applicationId, string oldName, string newName)
        {
            if (!Validations.IsValidArtifactName(newName))
                throw new ApplicationException("Form name is not valid.");

            await artifactStorage.RenameForm(applicationId, oldName, newName);

            await cache.Remove(GetFormKey(applicationId, oldName));
            await cache.Remove(GetFormListKey(applicationId));
        }

        public async Task DeleteForm(string applicationId, string formName)
        {
            await artifactStorage.DeleteForm(applicationId, formName);

            await cache.Remove(GetFormKey(applicationId, formName));
            await cache.Remove(GetFormListKey(applicationId));
        }

        private static string GetFormKey(string applicationId, string formName)
        {
            return $"Form:{applicationId}:{formName}";
        }

        private static string GetFormListKey(string applicationId)
        {
            return $"Forms:{applicationId}";
        }

        #endregion

        #region App Ownership

        /// <summary>
        /// Caches the answer as the text "true" or "false". The store signals absence with
        /// ItemNotFoundException, which the callback turns into "false" so that negative answers
        /// are cached too. Any other exception propagates and nothing is cached.
        /// </summary>
        public async Task<bool> DoesHostOwnApp(string hostId, string appId)
        {
            var key = GetHostAppKey(hostId, appId);

            return await FetchThroughCache(
                key,
                async () =>
                {
                    try
                    {
                        await artifactStorage.GetHostApp(hostId, appId);
                        return "true";
                    }
                    catch (ItemNotFoundException)
                    {
                        return "false";
                    }
                }
            ) == "true";
        }

        /// <summary>
        /// Removing the key after the insert clears a cached "false", so DoesHostOwnApp sees the
        /// new ownership at once.
        /// </summary>
        public async Task AddHostAppOwnership(string hostId, string appId)
        {
            await artifactStorage.CreateHostApp(new HostAppEntity { HostId = hostId, AppId = appId });
            await cache.Remove(GetHostAppKey(hostId, appId));
        }

        public async Task DeleteHostAppOwnership(string hostId, string appId)
        {
            // Removing the key after the delete clears a cached "true", so the next check asks the
            // store again.
            await artifactStorage.DeleteHostApp(hostId, appId);
            await cache.Remove(GetHostAppKey(hostId, appId));
        }

        /// <summary>
        /// The comma keeps this key apart from GetHostKey: for host "h1" and app "a1" this gives
        /// "Host:h1,App:a1", while GetHostKey gives "Host:h1".
        /// </summary>
        private static string GetHostAppKey(string hostId, string appId)
        {
            return $"Host:{hostId},App:{appId}";
        }

        #endregion

        #region Host Ownership

        /// <summary>
        /// Caches the store's boolean as "true" or "false" and compares with "true" on the way out,
        /// so any other cached text reads as false.
        /// </summary>
        public async Task<bool> IsHostOwner(string hostId, string userEmail)
        {
            var key = GetHostOwnerKey(hostId, userEmail);

            return await FetchThroughCache(
                key,
                async () =>
                {
                    return await artifactStorage.IsHostOwner(hostId, userEmail) ? "true" : "false";
                }
            ) == "true";
        }

        /// <summary>
        /// Owner emails for a host, cached as a JSON array. The null-forgiving operator hides that
        /// a null list from the store would come back as null.
        /// </summary>
        public async Task<IEnumerable<string>> GetHostOwners(string hostId)
        {
            return JsonConvert.DeserializeObject<IEnumerable<string>>(
                await FetchThroughCache(
                    GetHostOwnersKey(hostId),
                    async () =>
                    {
                        var owners = await artifactStorage.GetHostOwners(hostId);
                        return JsonConvert.SerializeObject(owners);
                    }
                )
            )!;
        }

        /// <summary>
        /// Inverse lookup of GetHostOwners. AddHostOwner and DeleteHostOwner clear both keys, so
        /// the two directions reload together.
        /// </summary>
        public async Task<IEnumerable<string>> GetOwnedHosts(string userEmail)
        {
            return JsonConvert.DeserializeObject<IEnumerable<string>>(
                await FetchThroughCache(
                    GetOwnedHostsKey(userEmail),
                    async () =>
                    {
                        var hostIds = await artifactStorage.GetOwnedHosts(userEmail);
                        return JsonConvert.SerializeObject(hostIds);
                    }
                )
            )!;
        }

        /// <summary>
        /// An owner change affects three cached views of the same pair: the yes/no check, the
        /// host's owner list and the user's host list. All three are removed.
        /// </summary>
        public async Task AddHostOwner(string hostId, string userEmail)
        {
            await artifactStorage.CreateHostOwner(new HostOwnerEntity { HostId = hostId, Owner = userEmail });
            await cache.Remove(GetHostOwnerKey(hostId, userEmail));
            await cache.Remove(GetHostOwnersKey(hostId));
            await cache.Remove(GetOwnedHostsKey(userEmail));
        }

        public async Task DeleteHostOwner(string hostId, string userEmail)
        {
            await artifactStorage.DeleteHostOwner(hostId, userEmail);
            await cache.Remove(GetHostOwnerKey(hostId, userEmail));
            await cache.Remove(GetHostOwnersKey(hostId));
            await cache.Remove(GetOwnedHostsKey(userEmail));
        }

        /// <summary>
        /// User emails go into this key and GetOwnedHostsKey unchanged, so differently cased emails
        /// map to separate entries, unlike the authorization and profile keys.
        /// </summary>
        private static string GetHostOwnerKey(string hostId, string userEmail)
        {
            return $"Host:{hostId},Owner:{userEmail}";
        }

        private static string GetHostOwnersKey(string hostId)
        {
            return $"HostOwners:{hostId}";
        }

        private static string GetOwnedHostsKey(string userEmail)
        {
            return $"OwnedHosts:{userEmail}";
        }

        #endregion

        #region Host CRUD

        /// <summary>
        /// Inserts through the store only; no cache key is removed.
        /// </summary>
        public async Task CreateHost(HostEntity host)
        {
            await artifactStorage.CreateHost(host);
        }

        /// <summary>
        /// Updates in the store, then removes the host's cached entity so GetHost reloads it.
        /// </summary>
        public async Task UpdateHost(HostEntity host)
        {
            await artifactStorage.UpdateHost(host);
            await cache.Remove(GetHostKey(host.HostId));
        }

        /// <summary>
        /// Reads through the cache and rethrows a store ItemNotFoundException with the host id in
        /// the message. Since nothing was cached for the failed lookup, the next call asks the
        /// store again.
        /// </summary>
        public async Task<HostEntity> GetHost(string hostId)
        {
            try
            {
                var key = GetHostKey(hostId);

                return JsonConvert.DeserializeObject<HostEntity>(
                    await FetchThroughCache(
                        key,
                        async () =>
                        {
                            var host = await artifactStorage.GetHost(hostId);
                            return JsonConvert.SerializeObject(host);
                        }
                    )
                )!;
            }
            catch (ItemNotFoundException)
            {
                throw new ItemNotFoundException($"Host with id \"{hostId}\" was not found.");
            }
        }

        public async Task DeleteHost(string hostId)
        {
            await artifactStorage.DeleteHost(hostId);
            await cache.Remove(GetHostKey(hostId));
        }

        private static string GetHostKey(string hostId)
        {
            return $"Host:{hostId}";
        }

        #endregion

        #region Org CRUD

        public async Task CreateOrg(OrgEntity org)
        {
            await artifactStorage.CreateOrg(org);
        }

        public async Task UpdateOrg(OrgEntity org)
        {
            await artifactStorage.UpdateOrg(org);
            await cache.Remove(GetOrgKey(org.OrgId));
        }

        /// <summary>
        /// Same pattern as GetHost: the not-found error is rethrown with the org id, and nothing is
        /// cached for it.
        /// </summary>
        public async Task<OrgEntity> GetOrg(string orgId)
        {
            try
            {
                var key = GetOrgKey(orgId);

                return JsonConvert.DeserializeObject<OrgEntity>(
                    await FetchThroughCache(
                        key,
                        async () =>
                        {
                            var org = await artifactStorage.GetOrg(orgId);
                            return JsonConvert.SerializeObject(org);
                        }
                    )
                )!;
            }
            catch (ItemNotFoundException)
            {
                throw new ItemNotFoundException($"Organization \"{orgId}\" was not found.");
            }
        }

        public async Task DeleteOrg(string orgId)
        {
            await artifactStorage.DeleteOrg(orgId);
            await cache.Remove(GetOrgKey(orgId));
        }

        private static string GetOrgKey(string orgId)
        {
            return $"Org:{orgId}";
        }

        #endregion

        #region Org Host CRUD

        /// <summary>
        /// Linking a host to an org changes both directions of the lookup, the host's org id and
        /// the org's host list, so both keys are removed.
        /// </summary>
        public async Task AddOrgHost(OrgHostEntity orgHost)
        {
            await artifactStorage.AddOrgHost(orgHost);
            await cache.Remove(GetOrgIdForHostKey(orgHost.HostId));
            await cache.Remove(GetOrgHostsKey(orgHost.OrgId));
        }

        /// <summary>
        /// Reads one host-org pair through the cache and rewraps a not-found error with both ids in
        /// the message.
        /// </summary>
        public async Task<OrgHostEntity> GetOrgHost(string hostId, string orgId)
        {
            try
            {
                var key = GetOrgHostKey(hostId, orgId);

                return JsonConvert.DeserializeObject<OrgHostEntity>(
                    await FetchThroughCache(
                        key,
                        async () =>
                        {
                            var orgHost = await artifactStorage.GetOrgHost(hostId, orgId);
                            return JsonConvert.SerializeObject(orgHost);
                        }
                    )
                )!;
            }
            catch (ItemNotFoundException)
            {
                throw new ItemNotFoundException($"Host \"{hostId}\" for org \"{orgId}\" was not found.");
            }
        }

        /// <summary>
        /// The org id is cached as a raw string rather than JSON, so a null from the store becomes
        /// NullSentinel in the cache and null for the caller; only ItemNotFoundException is
        /// rewrapped.
        /// </summary>
        public async Task<string> GetOrgIdForHost(string hostId)
        {
            var key = GetOrgIdForHostKey(hostId);

            try
            {
                return await FetchThroughCache(
                    key,
                    async () =>
                    {
                        return await artifactStorage.GetOrgIdForHost(hostId);
                    }
                );
            }
            catch (ItemNotFoundException)
            {
                throw new ItemNotFoundException($"No organization found for host \"{hostId}\".");
            }
        }

        /// <summary>
        /// The org's hosts are cached as a JSON list and deserialized into a new List on each call.
        /// </summary>
        public async Task<List<OrgHostEntity>> GetOrgHosts(string orgId)
        {
            var key = GetOrgHostsKey(orgId);

            return JsonConvert.DeserializeObject<List<OrgHostEntity>>(
                await FetchThroughCache(
                    key,
                    async () =>
                    {
                        var orgHosts = await artifactStorage.GetOrgHosts(orgId);
                        return JsonConvert.SerializeObject(orgHosts);
                    }
                )
            )!;
        }

        /// <summary>
        /// Clears the pair entry and both lookup directions after the store delete.
        /// </summary>
        public async Task DeleteOrgHost(string hostId, string orgId)
        {
            await artifactStorage.DeleteOrgHost(hostId, orgId);
            await cache.Remove(GetOrgHostKey(hostId, orgId));
            await cache.Remove(GetOrgIdForHostKey(hostId));
            await cache.Remove(GetOrgHostsKey(orgId));
        }

        private static string GetOrgHostKey(string hostId, string orgId)
        {
            return $"OrgHost:{hostId}:{orgId}";
        }

        private static string GetOrgIdForHostKey(string hostId)
        {
            return $"OrgIdForHost:{hostId}";
        }

        private static string GetOrgHostsKey(string orgId)
        {
            return $"OrgHosts:{orgId}";
        }

        #endregion

        #region Org Member CRUD

        /// <summary>
        /// Adds a member, then clears the email-to-org lookup and the org's member list.
        /// </summary>
        public async Task AddOrgMember(OrgMemberEntity orgMember)
        {
            await artifactStorage.AddOrgMember(orgMember);
            await cache.Remove(GetOrgIdForEmailKey(orgMember.Email));
            await cache.Remove(GetOrgMembersKey(orgMember.OrgId));
        }

        /// <summary>
        /// Clears the member's own entry and the org's member list, so both reload with the updated
        /// fields.
        /// </summary>
        public async Task UpdateOrgMember(OrgMemberEntity orgMember)
        {
            await artifactStorage.UpdateOrgMember(orgMember);
            await cache.Remove(GetOrgMemberKey(orgMember.Email, orgMember.OrgId));
            await cache.Remove(GetOrgMembersKey(orgMember.OrgId));
        }

        /// <summary>
        /// Reads one membership through the cache and rewraps a not-found error with the email and
        /// org id.
        /// </summary>
        public async Task<OrgMemberEntity> GetOrgMember(string email, string orgId)
        {
            try
            {
                var key = GetOrgMemberKey(email, orgId);

                return JsonConvert.DeserializeObject<OrgMemberEntity>(
                    await FetchThroughCache(
                        key,
                        async () =>
                        {
                            var member = await artifactStorage.GetOrgMember(email, orgId);
                            return JsonConvert.SerializeObject(member);
                        }
                    )
                )!;
            }
            catch (ItemNotFoundException)
            {
                throw new ItemNotFoundException($"Org member \"{email}\" for org \"{orgId}\" was not found.");
            }
        }

        /// <summary>
        /// Same raw-string caching as GetOrgIdForHost, keyed by the email as given.
        /// </summary>
        public async Task<string> GetOrgIdForUser(string email)
        {
            var key = GetOrgIdForEmailKey(email);

            try
            {
                return await FetchThroughCache(
                    key,
                    async () =>
                    {
                        return await artifactStorage.GetOrgIdForUser(email);
                    }
                );
            }
            catch (ItemNotFoundException)
            {
                throw new ItemNotFoundException($"No organization found for user \"{email}\".");
            }
        }

        public async Task<List<OrgMemberEntity>> GetOrgMembers(string orgId)
        {
            var key = GetOrgMembersKey(orgId);

            return JsonConvert.DeserializeObject<List<OrgMemberEntity>>(
                await FetchThroughCache(
                    key,
                    async () =>
                    {
                        var members = await artifactStorage.GetOrgMembers(orgId);
                        return JsonConvert.SerializeObject(members);
                    }
                )
            )!;
        }

        /// <summary>
        /// Clears the member's entry, the email-to-org lookup and the member list after the store
        /// delete.
        /// </summary>
        public async Task DeleteOrgMember(string email, string orgId)
        {
            await artifactStorage.DeleteOrgMember(email, orgId);
            await cache.Remove(GetOrgMemberKey(email, orgId));
            await cache.Remove(GetOrgIdForEmailKey(email));
            await cache.Remove(GetOrgMembersKey(orgId));
        }

        /// <summary>
        /// The email comes before the org id, matching the argument order of GetOrgMember.
        /// </summary>
        private static string GetOrgMemberKey(string email, string orgId)
        {
            return $"OrgMember:{email}:{orgId}";
        }

        private static string GetOrgIdForEmailKey(string email)
        {
            return $"OrgIdForEmail:{email}";
        }

        private static string GetOrgMembersKey(string orgId)
        {
            return $"OrgMembers:{orgId}";
        }

        #endregion

        #region Payment CRUD

        /// <summary>
        /// Payments are only created and read through this class; the org's payment list is cleared
        /// so the new payment shows up.
        /// </summary>
        public async Task CreatePayment(PaymentEntity payment)
        {
            await artifactStorage.CreatePayment(payment);
            await cache.Remove(GetOrgPaymentsKey(payment.OrgId));
        }

        /// <summary>
        /// Reads one payment through the cache and rewraps a not-found error with the transaction
        /// and org ids.
        /// </summary>
        public async Task<PaymentEntity> GetPayment(string orgId, string transactionId)
        {
            try
            {
                var key = GetPaymentKey(orgId, transactionId);

                return JsonConvert.DeserializeObject<PaymentEntity>(
                    await FetchThroughCache(
                        key,
                        async () =>
                        {
                            var payment = await artifactStorage.GetPayment(orgId, transactionId);
                            return JsonConvert.SerializeObject(payment);
                        }
                    )
                )!;
            }
            catch (ItemNotFoundException)
            {
                throw new ItemNotFoundException($"Payment \"{transactionId}\" for org \"{orgId}\" was not found.");
            }
        }

        /// <summary>
        /// The org's payments are cached as a JSON list and deserialized into a new List on each
        /// call.
        /// </summary>
        public async Task<List<PaymentEntity>> GetOrgPayments(string orgId)
        {
            var key = GetOrgPaymentsKey(orgId);

            return JsonConvert.DeserializeObject<List<PaymentEntity>>(
                await FetchThroughCache(
                    key,
                    async () =>
                    {
                        var payments = await artifactStorage.GetOrgPayments(orgId);
                        return JsonConvert.SerializeObject(payments);
                    }
                )
            )!;
        }

        private static string GetPaymentKey(string orgId, string transactionId)
        {
            return $"Payment:{orgId}:{transactionId}";
        }

        private static string GetOrgPaymentsKey(string orgId)
        {
            return $"Payments:{orgId}";
        }

        #endregion

        #region Queries

        /// <summary>
        /// IsCustomQuery is derived rather than passed in: a query without QueryBuilderData is
        /// stored as custom. Example: a query whose QueryBuilderData is null gets IsCustomQuery
        /// true, and one with builder data gets false.
        /// </summary>
        public async Task CreateQuery(string applicationId, Query query)
        {
            if (!Validations.IsValidArtifactName(query.QueryName))
                throw new ApplicationException("Query name is not valid.");

            var entity = new QueryEntity
            {
                Name = query.QueryName,
                Connection = query.ConnectionName,
                IsCustomQuery = query.QueryBuilderData == null,
                Specification = JsonConvert.SerializeObject(query, SpecificationSerializer.serializerSettings)
            };

            await artifactStorage.CreateQuery(applicationId, entity);
            await cache.Remove(GetQueryListKey(applicationId));
        }

        /// <summary>
        /// Derives IsCustomQuery the same way as CreateQuery, so switching a query to or from the
        /// builder updates the flag shown in the list.
        /// </summary>
        public async Task UpdateQuery(string applicationId, Query query)
        {
            var entity = new QueryEntity
            {
                Name = query.QueryName,
                Connection = query.ConnectionName,
                IsCustomQuery = query.QueryBuilderData == null,
                Specification = JsonConvert.SerializeObject(query, SpecificationSerializer.serializerSettings)
            };

            await artifactStorage.UpdateQuery(applicationId, entity);
            await cache.Remove(GetQueryKey(applicationId, query.QueryName));
            await cache.Remove(GetQueryListKey(applicationId));
        }

        public async Task<IEnumerable<Query>> GetQueries(string applicationId)
        {
            return JsonConvert.DeserializeObject<IEnumerable<QueryEntity>>(
                await FetchThroughCache(
                    GetQueryListKey(applicationId),
                    async () =>
                    {
                        var queries = await artifactStorage.GetQueries(applicationId);
                        return JsonConvert.SerializeObject(queries);
                    }
                )
            ).Select((c) =>
            {
                return new Query
                {
                    QueryName = c.Name,
                    ConnectionName = c.Connection,
                    IsCustomQuery = c.IsCustomQuery
                    // Specification is intentionally excluded — it is a full JSON blob that
                    // can be several KB per query and is only needed when a specific query
                    // is opened. Omitting it from the list response reduces memory pressure.
                };
            });
        }

        /// <summary>
        /// The entity's Id overrides whatever the specification holds, so the returned query
        /// carries the store's id.
        /// </summary>
        public async Task<Query> GetQuery(string applicationId, string queryName)
        {
            string queryKey = GetQueryKey(applicationId, queryName);

            var c = JsonConvert.DeserializeObject<QueryEntity>(
                await FetchThroughCache(
                    queryKey,
                    async () =>
                    {
                        var query = await artifactStorage.GetQuery(applicationId, queryName);
                        return JsonConvert.SerializeObject(query);
                    }
                )
            );

            var query = JsonConvert.DeserializeObject<Query>(c.Specification, SpecificationSerializer.serializerSettings)!;
            query.Id = c.Id;

            return query;
        }

        /// <summary>
        /// Validates only the new name, then clears the old name's entry and the query list after
        /// the store rename.
        /// </summary>
        public async Task RenameQuery(string applicationId, string oldName, string newName)
        {
            if (!Validations.IsValidArtifactName(newName))
                throw new ApplicationException("Query name is not valid.");

            await artifactStorage.RenameQuery(applicationId, oldName, newName);

            await cache.Remove(GetQueryKey(applicationId, oldName));
            await cache.Remove(GetQueryListKey(applicationId));
        }

        public async Task DeleteQuery(string applicationId, string queryName)
        {
            await artifactStorage.DeleteQuery(applicationId, queryName);

            await cache.Remove(GetQueryKey(applicationId, queryName));
            await cache.Remove(GetQueryListKey(applicationId));
        }

        private static string GetQueryKey(string applicationId, string queryName)
        {
            return $"Query:{applicationId}:{queryName}";
        }

        private static string GetQueryListKey(string applicationId)
        {
            return $"Queries:{applicationId}";
        }

        #endregion

        #region Reports

        /// <summary>
        /// The report type is computed by GetReportType and kept in its own field, so GetReports
        /// can show it without parsing the specification.
        /// </summary>
        public async Task CreateReport(string applicationId, Report report)
        {
            if (!Validations.IsValidArtifactName(report.ReportName))
                throw new ApplicationException("Report name is not valid.");

            var entity = new ReportEntity
            {
                Name = report.ReportName,
                Query = report.QueryName,
                Type = report.GetReportType(),
                Specification = JsonConvert.SerializeObject(report, SpecificationSerializer.serializerSettings)
            };

            await artifactStorage.CreateReport(applicationId, entity);
            await cache.Remove(GetReportListKey(applicationId));
        }

        /// <summary>
        /// Recomputes the type on every update, so a change of report kind reaches the Type field
        /// as well as the specification.
        /// </summary>
        public async Task UpdateReport(string applicationId, Report report)
        {
            var entity = new ReportEntity
            {
                Name = report.ReportName,
                Query = report.QueryName,
                Type = report.GetReportType(),
                Specification = JsonConvert.SerializeObject(report, SpecificationSerializer.serializerSettings)
            };

            await artifactStorage.UpdateReport(applicationId, entity);
            await cache.Remove(GetReportKey(applicationId, report.ReportName));
            await cache.Remove(GetReportListKey(applicationId));
        }

        public async Task<IEnumerable<Report>> GetReports(string applicationId)
        {
            return JsonConvert.DeserializeObject<IEnumerable<ReportEntity>>(
                await FetchThroughCache(
                    GetReportListKey(applicationId),
                    async () =>
                    {
                        var reports = await artifactStorage.GetReports(applicationId);
                        return JsonConvert.SerializeObject(reports);
                    }
                )
            ).Select((c) =>
            {
                return new Report
                {
                    ReportName = c.Name,
                    QueryName = c.Query,
                    Type = c.Type
                };
            });
        }

        /// <summary>
        /// As in GetForm, Fixup runs on each call after parsing the cached specification, never on
        /// the cached text itself.
        /// </summary>
        public async Task<Report> GetReport(string applicationId, string reportName)
        {
            string reportKey = GetReportKey(applicationId, reportName);

            var c = JsonConvert.DeserializeObject<ReportEntity>(
                await FetchThroughCache(
                    reportKey,
                    async () =>
                    {
                        var report = await artifactStorage.GetReport(applicationId, reportName);
                        return JsonConvert.SerializeObject(report);
                    }
                )
            );

            var report = JsonConvert.DeserializeObject<Report>(c.Specification, SpecificationSerializer.serializerSettings)!;
            report.Fixup();

            return report;
        }

        public async Task RenameReport(string applicationId, string oldName, string newName)
        {
            if (!Validations.IsValidArtifactName(newName))
                throw new ApplicationException("Report name is not valid.");

            await artifactStorage.RenameReport(applicationId, oldName, newName);

            await cache.Remove(GetReportKey(applicationId, oldName));
            await cache.Remove(GetReportListKey(applicationId));
        }

        public async Task DeleteReport(string applicationId, string reportName)
        {
            await artifactStorage.DeleteReport(applicationId, reportName);

            await cache.Remove(GetReportKey(applicationId, reportName));
            await cache.Remove(GetReportListKey(applicationId));
        }

        private static string GetReportKey(string applicationId, string reportName)
        {
            return $"Report:{applicationId}:{reportName}";
        }

        private static string GetReportListKey(string applicationId)
        {
            return $"Reports:{applicationId}";
        }

        #endregion


        #region Sheets

        /// <summary>
        /// Shared views go into the sheet's specification, and private views go into a separate
        /// record for this user. ShallowClone keeps the caller's sheet intact while the clone's
        /// Views is replaced with the shared ones. Example: views [non-private A, private B] store
        /// A in the sheet and B under userId.
        /// </summary>
        public async Task CreateSheet(string applicationId, Sheet sheet, string userId)
        {
            if (!Validations.IsValidArtifactName(sheet.SheetName))
                throw new ApplicationException("Sheet name is not valid.");

            SplitUpViews(sheet.Views, out var publicViews, out var privateViews);

            var sharedSheet = sheet.ShallowClone();
            sharedSheet.Views = publicViews;
            var e = new SheetEntity {
                Name = sheet.SheetName,
                Query = sheet.QueryName,
                Specification = JsonConvert.SerializeObject(sharedSheet, SpecificationSerializer.serializerSettings)
            };

            // The sheet is created first because the user's views record is keyed by the new
            // sheet's Id.
            var createdSheet = await artifactStorage.CreateSheet(applicationId, e);

            // When there are no private views or no user, no views record is written.
            if (privateViews != null && userId != null) {
                var privateViewsJson = JsonConvert.SerializeObject(privateViews, SpecificationSerializer.serializerSettings);
                await artifactStorage.CreateOrUpdateSheetViews(applicationId, createdSheet.Id!, userId, privateViewsJson);
            }

            await cache.Remove(GetSheetListKey(applicationId));
        }

        /// <summary>
        /// Splits the views the same way as CreateSheet and stores the shared part in the sheet's
        /// specification.
        /// </summary>
        public async Task UpdateSheet(string applicationId, Sheet sheet, string userId)
        {
            SplitUpViews(sheet.Views, out var publicViews, out var privateViews);

            var sharedSheet = sheet.ShallowClone();
            sharedSheet.Views = publicViews;
            
            var e = new SheetEntity {
                Name = sheet.SheetName,
                Query = sheet.QueryName,
                Specification = JsonConvert.SerializeObject(sharedSheet, SpecificationSerializer.serializerSettings)
            };

            // The returned entity's Id keys both the views record and its cache entry.
            var updatedSheetEntity = await artifactStorage.UpdateSheet(applicationId, e);

            // When there is a user, a record is always written, even an empty list, and it
            // replaces whatever private views the user had. Example: removing a user's last
            // private view writes an empty list rather than leaving the old views.
            if (userId != null) {
                privateViews ??= new List<SheetView>();
                var privateViewsJson = JsonConvert.SerializeObject(privateViews, SpecificationSerializer.serializerSettings);
                await artifactStorage.CreateOrUpdateSheetViews(applicationId, updatedSheetEntity.Id!, userId, privateViewsJson);
            }

            // The shared sheet entry and this user's views entry are removed. Views entries cached
            // under other user ids are left in place.
            await cache.Remove(GetSheetKey(applicationId, sheet.SheetName));
            
            if (userId != null) {
                await cache.Remove(GetSheetViewsKey(applicationId, updatedSheetEntity.Id!, userId));
            }
            
            await cache.Remove(GetSheetListKey(applicationId));
        }

        /// <summary>
        /// Lists only sheet names and query names; views in the specification are not parsed.
        /// </summary>
        public async Task<IEnumerable<Sheet>> GetSheets(string applicationId)
        {
            return JsonConvert.DeserializeObject<IEnumerable<SheetEntity>>(
                await FetchThroughCache(
                    GetSheetListKey(applicationId),
                    async () => {
                        var sheets = await artifactStorage.GetSheets(applicationId);
                        return JsonConvert.SerializeObject(sheets);
                    }
                )
            ).Select((c) => {
                return new Sheet
                {
                    SheetName = c.Name,
                    QueryName = c.Query
                    // Specification is intentionally excluded — same reasoning as GetQueries.
                };
            });
        }

        /// <summary>
        /// Loads the shared sheet through the cache, then, for a known user, that user's private
        /// views by sheet Id, and appends them after the shared views. Fixup runs on the merged
        /// result on every call.
        /// </summary>
        public async Task<Sheet> GetSheet(string applicationId, string sheetName, string userId)
        {
            string sheetKey = GetSheetKey(applicationId, sheetName);

            string jsonResult = await FetchThroughCache(
                sheetKey,
                async () => {
                    var sheet = await artifactStorage.GetSheet(applicationId, sheetName);
                    return JsonConvert.SerializeObject(sheet);
                }
            );

            var sheetEntity = JsonConvert.DeserializeObject<SheetEntity>(jsonResult);
            
            var sheet = JsonConvert.DeserializeObject<Sheet>(sheetEntity!.Specification, SpecificationSerializer.serializerSettings)!;

            if (userId != null) {
                string sheetViewsKey = GetSheetViewsKey(applicationId, sheetEntity.Id!, userId);
                // The store's null is turned into an empty string before caching, so a user with
                // no private views is cached as "" rather than as NullSentinel, and the empty
                // check below skips the merge.
                string privateViewsJson = await FetchThroughCache(
                    sheetViewsKey,
                    async () => (await artifactStorage.GetSheetViews(applicationId, sheetEntity.Id!, userId)) ?? string.Empty
                );

                if (!string.IsNullOrEmpty(privateViewsJson)) {
                    var privateViews = JsonConvert.DeserializeObject<List<SheetView>>(privateViewsJson, SpecificationSerializer.serializerSettings)!;

                    // Views can be null here, because SplitUpViews leaves the shared list null
                    // when a sheet has no shared views.
                    sheet.Views ??= new();
                    sheet.Views.AddRange(privateViews);
                }
            }

            sheet.Fixup();

            return sheet;
        }

        /// <summary>
        /// Clears the old name's entry and the list. Views records are keyed by sheet Id, not name,
        /// so their keys stay the same across a rename.
        /// </summary>
        public async Task RenameSheet(string applicationId, string oldName, string newName, string userId)
        {
            if (!Validations.IsValidArtifactName(newName))
                throw new ApplicationException("Sheet name is not valid.");

            await artifactStorage.RenameSheet(applicationId, oldName, newName);

            await cache.Remove(GetSheetKey(applicationId, oldName));
            await cache.Remove(GetSheetListKey(applicationId));
        }

        /// <summary>
        /// Deletes in the store, then removes the sheet's entry and the app's sheet list.
        /// </summary>
        public async Task DeleteSheet(string applicationId, string sheetName, string userId)
        {
            await artifactStorage.DeleteSheet(applicationId, sheetName);

            await cache.Remove(GetSheetKey(applicationId, sheetName));
            await cache.Remove(GetSheetListKey(applicationId));
        }

        /// <summary>
        /// Splits the views by ViewType: Private goes to privateViews, and every other type goes to
        /// publicViews. A side that gets no views stays null rather than empty, and a null input
        /// leaves both null. Example: [Private P, Public Q] gives public [Q] and private [P].
        /// </summary>
        private static void SplitUpViews(List<SheetView> sheetViews, out List<SheetView>? publicViews, out List<SheetView>? privateViews)
        {
            publicViews = null;
            privateViews = null;

            if (sheetViews != null) {
                foreach (var sheetView in sheetViews) {
                    if (sheetView.ViewType == ViewType.Private) {
                        privateViews ??= new ();
                        privateViews.Add(sheetView);
                    } else {
                        publicViews ??= new ();
                        publicViews.Add(sheetView);
                    }
                }
            }
        }

        private static string GetSheetKey(string applicationId, string sheetName)
        {
            return $"Sheet:{applicationId}:{sheetName}";
        }

        /// <summary>
        /// Public, unlike the other key builders. It combines the app id, sheet Id and user id, so
        /// each user has their own entry per sheet.
        /// </summary>
        public static string GetSheetViewsKey(string applicationId, string sheetId, string userId)
        {
            return $"SheetViews:{applicationId}:{sheetId}:{userId}";
        }

        private static string GetSheetListKey(string applicationId)
        {
            return $"Sheets:{applicationId}";
        }

        #endregion

        #region Subscriptions

        /// <summary>
        /// Creating a subscription clears the org's subscription list so the new one appears.
        /// </summary>
        public async Task CreateSubscription(SubscriptionEntity subscription)
        {
            await artifactStorage.CreateSubscription(subscription);
            await cache.Remove(GetOrgSubscriptionsKey(subscription.OrgId));
        }

        /// <summary>
        /// Clears the subscription's own entry and the org's list, since both were cached before
        /// the update.
        /// </summary>
        public async Task UpdateSubscription(SubscriptionEntity subscription)
        {
            await artifactStorage.UpdateSubscription(subscription);
            await cache.Remove(GetSubscriptionKey(subscription.OrgId, subscription.SubscriptionId));
            await cache.Remove(GetOrgSubscriptionsKey(subscription.OrgId));
        }

        /// <summary>
        /// Reads one subscription through the cache and rewraps a not-found error with the
        /// subscription and org ids.
        /// </summary>
        public async Task<SubscriptionEntity> GetSubscription(string orgId, string subscriptionId)
        {
            try
            {
                var key = GetSubscriptionKey(orgId, subscriptionId);

                return JsonConvert.DeserializeObject<SubscriptionEntity>(
                    await FetchThroughCache(
                        key,
                        async () =>
                        {
                            var subscription = await artifactStorage.GetSubscription(orgId, subscriptionId);
                            return JsonConvert.SerializeObject(subscription);
                        }
                    )
                )!;
            }
            catch (ItemNotFoundException)
            {
                throw new ItemNotFoundException($"Subscription \"{subscriptionId}\" for org \"{orgId}\" was not found.");
            }
        }

        public async Task<List<SubscriptionEntity>> GetOrgSubscriptions(string orgId)
        {
            var key = GetOrgSubscriptionsKey(orgId);

            return JsonConvert.DeserializeObject<List<SubscriptionEntity>>(
                await FetchThroughCache(
                    key,
                    async () =>
                    {
                        var subscriptions = await artifactStorage.GetOrgSubscriptions(orgId);
                        return JsonConvert.SerializeObject(subscriptions);
                    }
                )
            )!;
        }

        /// <summary>
        /// Deletes in the store, then removes the single entry and the org's list.
        /// </summary>
        public async Task DeleteSubscription(string orgId, string subscriptionId)
        {
            await artifactStorage.DeleteSubscription(orgId, subscriptionId);
            await cache.Remove(GetSubscriptionKey(orgId, subscriptionId));
            await cache.Remove(GetOrgSubscriptionsKey(orgId));
        }

        private static string GetSubscriptionKey(string orgId, string subscriptionId)
        {
            return $"Subscription:{orgId}:{subscriptionId}";
        }

        private static string GetOrgSubscriptionsKey(string orgId)
        {
            return $"Subscriptions:{orgId}";
        }

        #endregion

        #region User Profiles

        /// <summary>
        /// When GetUserProfileByEmail finds nothing, it caches the JSON text "null" under this same
        /// key. That entry is dropped first, so this call reaches the store and creates the profile
        /// instead of returning null. NullSentinel is not checked because these callbacks return
        /// serialized JSON, never null.
        /// </summary>
        public async Task<UserProfileEntity> GetOrCreateUserProfile(string email, string fullName, string identityProvider, string identityProviderUserId)
        {
            var key = GetUserProfileKey(email);
            if (await cache.Get(key) == "null")
            {
                await cache.Remove(key);
            }

            return JsonConvert.DeserializeObject<UserProfileEntity>(
                await FetchThroughCache(
                    key,
                    async () =>
                    {
                        var profile = await artifactStorage.GetOrCreateUserProfile(email, fullName, identityProvider, identityProviderUserId);
                        return JsonConvert.SerializeObject(profile);
                    }
                )
            )!;
        }

        /// <summary>
        /// May return null: a missing profile is cached as "null" and deserializes to null until
        /// UpdateLastLoginDate, SetUserProfileDisabled or GetOrCreateUserProfile removes the key.
        /// </summary>
        public async Task<UserProfileEntity?> GetUserProfileByEmail(string email)
        {
            var key = GetUserProfileKey(email);

            return JsonConvert.DeserializeObject<UserProfileEntity>(
                await FetchThroughCache(
                    key,
                    async () =>
                    {
                        var profile = await artifactStorage.GetUserProfileByEmail(email);
                        return JsonConvert.SerializeObject(profile);
                    }
                )
            );
        }

        /// <summary>
        /// A login-date change clears the cached profile, so the next read sees the new date.
        /// </summary>
        public async Task UpdateLastLoginDate(string email)
        {
            await artifactStorage.UpdateLastLoginDate(email);
            await cache.Remove(GetUserProfileKey(email));
        }

        /// <summary>
        /// Clears the cached profile after the store update, so the disabled flag is seen by the
        /// next read.
        /// </summary>
        public async Task SetUserProfileDisabled(string email, bool isDisabled)
        {
            await artifactStorage.SetUserProfileDisabled(email, isDisabled);
            await cache.Remove(GetUserProfileKey(email));
        }

        /// <summary>
        /// Trims and lowercases the email, so every profile method shares one entry per address
        /// regardless of case or spaces; a null email throws NullReferenceException at Trim.
        /// </summary>
        private static string GetUserProfileKey(string email)
        {
            return $"UserProfile:{email.Trim().ToLowerInvariant()}";
        }

        #endregion
    }
}
