/*
 * Implements IStorage by forwarding each operation as an HTTP request to a remote hosting service,
 * with the JSON text of read results kept in an in-memory cache. Most URLs are built from the
 * configured service address and host id, and every request carries the same authorization header
 * built in the constructor. Reads go through FetchThroughCache, which returns cached text or
 * fetches it and stores it under a key from the Get*Key helpers. Writes send their request first
 * and then evict the keys whose contents that write can change, so the next read refetches. Host,
 * database and user-profile members throw NotSupportedException instead.
 */
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Zenrilin.Auth;
using Zenrilin.Specification;

namespace Zenrilin.Models
{
    public partial class RemoteStorage : IStorage
    {
        /// <summary>
        /// Read by the field initializer, which runs before the constructor body, so each instance
        /// keeps the address it saw at construction even if the setting changes later.
        /// </summary>
        private readonly string baseUrl = ApplicationSettings.HostingServiceUrl;
        /// <summary>
        /// Host id placed in most request URLs; the host-owner methods take their own hostId
        /// parameter, which hides this field inside their bodies.
        /// </summary>
        private readonly string hostId;
        /// <summary>
        /// One dictionary reused for every request; it holds the configured API key as the raw
        /// Authorization value, with no scheme prefix added here.
        /// </summary>
        private readonly Dictionary<string, string> authHeader;
        /// <summary>
        /// Holds JSON response text under the keys built by the Get*Key helpers; reads fill it
        /// through FetchThroughCache and writes remove from it.
        /// </summary>
        private readonly CacheWrapper cache;
        /// <summary>
        /// Lifetime passed for every entry FetchThroughCache stores, so an entry that no write
        /// evicts can be served for up to 3600 seconds, one hour.
        /// </summary>
        private const int DefaultCacheDurationSeconds = 3600;
        /// <summary>
        /// Stored in place of a null response, because FetchThroughCache treats a null from the
        /// cache as a miss; without it a null reply would be refetched on every call.
        /// </summary>
        private const string NullSentinel = "__NULL__";

        /// <summary>
        /// Builds the cache wrapper and the shared header once; nothing here calls the service, so
        /// a missing setting only shows up on the first request.
        /// </summary>
        public RemoteStorage(IMemoryCache memoryCache)
        {
            cache = new CacheWrapper(memoryCache);
            this.hostId = ApplicationSettings.SelfHostingHostId;
            authHeader = new Dictionary<string, string>
            {
                ["Authorization"] = ApplicationSettings.SelfHostingApiKey
            };
        }

        #region API keys
        /// <summary>
        /// Sends a PATCH with no body and reads the new key from the apiKey property of the JSON
        /// reply; keys are never cached, so no eviction follows.
        /// </summary>
        public async Task<PublicApiKey> ResetPublicApiKey(string appId)
        {
            string url = $"{baseUrl}/api/hosts/v1/{hostId}/apps/{appId}/ResetAppApiKey";
            string jsonResult = await AjaxUtils.AjaxCreateOrModify(AjaxMethod.PATCH, url, null, authHeader);
            JObject result = JObject.Parse(jsonResult);
            string apiKey = result["apiKey"].Value<string>();
            return new PublicApiKey { AppId = appId, ApiKey = apiKey };
        }

        public async Task<bool> VerifyPublicApiKey(string appId, string apiKey)
        {
            string url = $"{baseUrl}/api/hosts/v1/{hostId}/apps/{appId}/VerifyAppApiKey";
            // The key goes in the body as a JSON string literal, so it is quoted and escaped
            // rather than sent as raw text.
            string data = JsonConvert.SerializeObject(apiKey, SpecificationSerializer.serializerSettings);
            string jsonResult = await AjaxUtils.AjaxCreateOrModify(AjaxMethod.POST, url, data, authHeader);
            // Only a reply whose text is exactly true counts as verified; any other text, such as
            // True, "true" in quotes or true with trailing whitespace, gives false.
            return jsonResult == "true";
        }
        #endregion

        #region App properties
        /// <summary>
        /// Stores the name and value as an AppProperty body; the cached value for that property is
        /// removed afterwards so GetAppProperty sees the new value.
        /// </summary>
        public async Task SetAppProperty(string appId, string propertyName, string propertyValue)
        {
            string url = $"{baseUrl}/api/hosts/v1/{hostId}/apps/{appId}/properties/SetProperty";
            string data = JsonConvert.SerializeObject(new AppProperty { Name = propertyName, Value = propertyValue }, SpecificationSerializer.serializerSettings);
            await AjaxUtils.AjaxCreateOrModify(AjaxMethod.POST, url, data, authHeader);
            // Runs only after the request succeeds; if the request throws, this line is skipped
            // and the cached entry is left as it was.
            await cache.Remove(GetAppPropertyKey(appId, propertyName));
        }

        public async Task<string> GetAppProperty(string appId, string propertyName)
        {
            // Escaping keeps names containing characters such as &, = or spaces from breaking the
            // query string; for example a&b becomes a%26b. The cache key below uses the unescaped
            // name.
            string encodedName = Uri.EscapeDataString(propertyName);
            string url = $"{baseUrl}/api/hosts/v1/{hostId}/apps/{appId}/properties/GetProperty?propertyName={encodedName}";
            // The raw JSON text is returned without parsing, and a cached null is returned as
            // null.
            return await FetchThroughCache(url, GetAppPropertyKey(appId, propertyName));
        }

        public async Task DeleteAppProperty(string appId, string propertyName)
        {
            string encodedName = Uri.EscapeDataString(propertyName);
            string url = $"{baseUrl}/api/hosts/v1/{hostId}/apps/{appId}/properties/DeleteProperty?propertyName={encodedName}";
            // The delete request goes first; the cached value is evicted only once it completes,
            // so a later read cannot refill the entry from the old state fetched before the
            // delete.
            await AjaxUtils.AjaxDelete(url, authHeader);
            await cache.Remove(GetAppPropertyKey(appId, propertyName));
        }

        /// <summary>
        /// Keys keep appId and propertyName as given, so they are case-sensitive: Theme and theme
        /// are separate cache entries.
        /// </summary>
        private static string GetAppPropertyKey(string appId, string propertyName) => $"AppProperty:{appId}:{propertyName}";
        #endregion
        #region Authorizations and user roles
        /// <summary>
        /// Returns the id taken from the appId property of the reply, and evicts only the creator's
        /// authorized-app list so that the new app appears in their next GetAuthorizedApps.
        /// </summary>
        public async Task<string> CreateApp(AuthorizationEntity authorization)
        {
            string url = baseUrl + "/api/hosts/v1/" + this.hostId + "/home/CreateApp";
            string data = JsonConvert.SerializeObject(authorization, SpecificationSerializer.serializerSettings);
            string jsonResult = await AjaxUtils.AjaxCreateOrModify(AjaxMethod.POST, url, data, authHeader);
            JObject result = JObject.Parse(jsonResult);
            var appId = result["appId"].Value<string>();
            await cache.Remove(GetAuthorizedAppsKey(authorization.EmailOrDomain));
            return appId;
        }

        /// <summary>
        /// Adds one user or domain to an app; both the per-user app list and the single
        /// authorization entry are evicted because both would now differ.
        /// </summary>
        public async Task CreateAuthorization(AuthorizationEntity authorization)
        {
            string url = $"{baseUrl}/api/hosts/v1/{hostId}/apps/{authorization.AppId}/CreateAuthorization";
            string data = JsonConvert.SerializeObject(authorization, SpecificationSerializer.serializerSettings);
            await AjaxUtils.AjaxCreateOrModify(AjaxMethod.POST, url, data, authHeader);
            await cache.Remove(GetAuthorizedAppsKey(authorization.EmailOrDomain));
            await cache.Remove(GetAuthorizationKey(authorization.AppId, authorization.EmailOrDomain));
        }

        /// <summary>
        /// Deliberately goes straight to the service with no cache key, so each call returns the
        /// current user list; ClearAuthCacheForApp relies on this to find every cached user.
        /// </summary>
        public async Task<IEnumerable<AuthorizationEntity>> GetAuthorizedUsers(string appId)
        {
            var url = $"{baseUrl}/api/hosts/v1/{hostId}/apps/{appId}/GetAuthorizedUsers";
            return JsonConvert.DeserializeObject<IEnumerable<AuthorizationEntity>>(await AjaxUtils.AjaxGet(url, authHeader), SpecificationSerializer.serializerSettings);
        }

        public async Task<IEnumerable<AuthorizationEntity>> GetAuthorizedApps(string emailOrDomain)
        {
            // The email goes into the query escaped, while the cache key lowercases it, so callers
            // differing only in letter case share one cached list.
            string url = $"{baseUrl}/api/hosts/v1/{hostId}/home/GetAuthorizedApps?email={Uri.EscapeDataString(emailOrDomain)}";
            return JsonConvert.DeserializeObject<IEnumerable<AuthorizationEntity>>(
                await this.FetchThroughCache(url, GetAuthorizedAppsKey(emailOrDomain)),
                SpecificationSerializer.serializerSettings);
        }

        /// <summary>
        /// Returns null when the service replies with null, including a cached null served from the
        /// sentinel.
        /// </summary>
        public async Task<AuthorizationEntity> GetAuthorization(string appId, string emailOrDomain)
        {
            string url = $"{baseUrl}/api/hosts/v1/{hostId}/apps/{appId}/GetAuthorization?email={Uri.EscapeDataString(emailOrDomain)}";
            return JsonConvert.DeserializeObject<AuthorizationEntity>(
                await this.FetchThroughCache(url, GetAuthorizationKey(appId, emailOrDomain)),
                SpecificationSerializer.serializerSettings);
        }

        /// <summary>
        /// Evicts the same two keys that CreateAuthorization does, so the removed grant stops
        /// showing in both GetAuthorization and GetAuthorizedApps.
        /// </summary>
        public async Task DeleteAuthorization(string appId, string emailOrDomain)
        {
            string url = $"{baseUrl}/api/hosts/v1/{hostId}/apps/{appId}/DeleteAuthorization?email={Uri.EscapeDataString(emailOrDomain)}";
            await AjaxUtils.AjaxDelete(url, authHeader);
            await cache.Remove(GetAuthorizedAppsKey(emailOrDomain));
            await cache.Remove(GetAuthorizationKey(appId, emailOrDomain));
        }

        public async Task UpdateUserRoles(string emailOrDomain, string appId, string roles)
        {
            string url = $"{baseUrl}/api/hosts/v1/{hostId}/apps/{appId}/UpdateUserRoles?email={Uri.EscapeDataString(emailOrDomain)}";
            // Roles travel as one JSON string literal, not as an array; any splitting of the roles
            // text happens outside this method.
            string data = JsonConvert.SerializeObject(roles, SpecificationSerializer.serializerSettings);
            await AjaxUtils.AjaxCreateOrModify(AjaxMethod.PUT, url, data, authHeader);
            await cache.Remove(GetAuthorizedAppsKey(emailOrDomain));
            await cache.Remove(GetAuthorizationKey(appId, emailOrDomain));
        }

        /// <summary>
        /// Deletes an app and drops every user's cached authorization data for it.
        /// </summary>
        public async Task DeleteApp(string appId)
        {
            // Eviction runs before the delete so the app's authorized users can still be listed
            // while the app is present; the list comes from GetAuthorizedUsers, which always
            // queries the service.
            await ClearAuthCacheForApp(appId);
            string url = $"{baseUrl}/api/hosts/v1/{hostId}/apps/{appId}/DeleteApp";
            await AjaxUtils.AjaxDelete(url, authHeader);
        }

        public async Task UpdateAppSettings(string appId, AppSettings settings)
        {
            string url = $"{baseUrl}/api/hosts/v1/{hostId}/apps/{appId}/UpdateAppSettings";
            string data = JsonConvert.SerializeObject(settings, SpecificationSerializer.serializerSettings);
            // Settings can change what each user's cached authorization contains, so every user's
            // entries for this app are evicted after the update succeeds.
            await AjaxUtils.AjaxCreateOrModify(AjaxMethod.PATCH, url, data, authHeader);
            await ClearAuthCacheForApp(appId);
        }

        /// <summary>
        /// For each authorized user of the app, removes that user's app list and their
        /// authorization for this app; entries of users not in the returned list are not touched.
        /// </summary>
        private async Task ClearAuthCacheForApp(string appId)
        {
            foreach (var user in await GetAuthorizedUsers(appId))
            {
                await cache.Remove(GetAuthorizedAppsKey(user.EmailOrDomain));
                await cache.Remove(GetAuthorizationKey(appId, user.EmailOrDomain));
            }
        }

        private static string GetAuthorizationKey(string appId, string emailOrDomain)
            => $"Authorization:{appId}:{emailOrDomain.ToLowerInvariant()}";

        /// <summary>
        /// Also lowercased, so every method that evicts this key hits the same entry no matter how
        /// the caller cased the email.
        /// </summary>
        private static string GetAuthorizedAppsKey(string emailOrDomain)
            => $"AuthorizedApps:{emailOrDomain.ToLowerInvariant()}";
        #endregion
        #region Connections
        /// <summary>
        /// Asks the service to drop its own cached list, then drops the local copy;
        /// single-connection entries are left in place.
        /// </summary>
        public async Task ClearCachedConnectionList(string appId)
        {
            string url = $"{baseUrl}/api/hosts/v1/{hostId}/apps/{appId}/connections/ClearCachedConnectionList";
            await AjaxUtils.AjaxCreateOrModify(AjaxMethod.POST, url, null, authHeader);
            await cache.Remove(GetConnectionListKey(appId));
        }

        /// <summary>
        /// A new connection only changes the list, so only the list key is evicted.
        /// </summary>
        public async Task CreateConnection(string appId, ConnectionData connection)
        {
            string url = $"{baseUrl}/api/hosts/v1/{hostId}/apps/{appId}/connections/CreateConnection";
            string data = JsonConvert.SerializeObject(connection, SpecificationSerializer.serializerSettings);
            await AjaxUtils.AjaxCreateOrModify(AjaxMethod.POST, url, data, authHeader);
            await cache.Remove(GetConnectionListKey(appId));

        }

        public async Task UpdateConnection(string appId, ConnectionData connection)
        {
            // The name in the query comes from the object being sent, and the same unescaped name
            // picks the single-connection cache key below.
            string encodedName = Uri.EscapeDataString(connection.Name);
            string url = $"{baseUrl}/api/hosts/v1/{hostId}/apps/{appId}/connections/UpdateConnection?connectionName={encodedName}";
            string data = JsonConvert.SerializeObject(connection, SpecificationSerializer.serializerSettings);
            await AjaxUtils.AjaxCreateOrModify(AjaxMethod.PUT, url, data, authHeader);
            // This connection's own entry is dropped, and so is the list, which holds full connection data.
            await cache.Remove(GetConnectionKey(appId, connection.Name));
            await cache.Remove(GetConnectionListKey(appId));

        }

        /// <summary>
        /// Caches the whole list under one key per app; every connection write in this region
        /// evicts that key.
        /// </summary>
        public async Task<IEnumerable<ConnectionData>> GetConnections(string appId)
        {
            string url = $"{baseUrl}/api/hosts/v1/{hostId}/apps/{appId}/connections/GetConnections";
            return JsonConvert.DeserializeObject<IEnumerable<ConnectionData>>(
                await FetchThroughCache(url, GetConnectionListKey(appId)),
                SpecificationSerializer.serializerSettings);
        }

        /// <summary>
        /// Cached per app and connection name, independently of the list entry, so updating one
        /// connection evicts both.
        /// </summary>
        public async Task<ConnectionData> GetConnection(string appId, string connectionName)
        {
            string encodedName = Uri.EscapeDataString(connectionName);
            string url = $"{baseUrl}/api/hosts/v1/{hostId}/apps/{appId}/connections/GetConnection?connectionName={encodedName}";
            return JsonConvert.DeserializeObject<ConnectionData>(
                await FetchThroughCache(url, GetConnectionKey(appId, connectionName)),
                SpecificationSerializer.serializerSettings);
        }

        /// <summary>
        /// Rename travels in the query string with no body; the entry under the old name and the
        /// list are evicted.
        /// </summary>
        public async Task RenameConnection(string appId, string oldName, string newName)
        {
            string encodedOldName = Uri.EscapeDataString(oldName);
            string encodedNewName = Uri.EscapeDataString(newName);
            string url = $"{baseUrl}/api/hosts/v1/{hostId}/apps/{appId}/connections/RenameConnection?connectionName={encodedOldName}&newName={encodedNewName}";
            await AjaxUtils.AjaxCreateOrModify(AjaxMethod.POST, url, null, authHeader);
            await cache.Remove(GetConnectionKey(appId, oldName));
            await cache.Remove(GetConnectionListKey(appId));
        }

        /// <summary>
        /// Deletes remotely first, then evicts; if the request throws, both cache entries stay.
        /// </summary>
        public async Task DeleteConnection(string appId, string connectionName)
        {
            string encodedName = Uri.EscapeDataString(connectionName);
            string url = $"{baseUrl}/api/hosts/v1/{hostId}/apps/{appId}/connections/DeleteConnection?connectionName={encodedName}";
            await AjaxUtils.AjaxDelete(url, authHeader);
            await cache.Remove(GetConnectionKey(appId, connectionName));
            await cache.Remove(GetConnectionListKey(appId));
        }

        /// <summary>
        /// Keys are case-sensitive on the connection name, unlike the authorization keys.
        /// </summary>
        private string GetConnectionKey(string appId, string connectionName) => $"Connection:{appId}:{connectionName}";
        private string GetConnectionListKey(string appId) => $"Connections:{appId}";
        #endregion

        #region SiteMessages and Site Registrations
        /// <summary>
        /// Read-through cache shared by all reads. Trace: first call, cache.Get returns null, the
        /// service is called; if it answers null, the sentinel is stored and null returned. Second
        /// call within the hour, cache.Get returns the sentinel, which is turned back into null
        /// without any request. A non-null reply is stored and returned as is.
        /// </summary>
        private async Task<string> FetchThroughCache(string url, string key)
        {
            string jsonResult = await cache.Get(key);
            if (jsonResult != null)
            {
                // A null from the cache means a miss; the sentinel is the only way a cached null
                // is represented.
                return jsonResult == NullSentinel ? null : jsonResult;
            }
            jsonResult = await AjaxUtils.AjaxGet(url, authHeader);
            // Empty text is cached as empty text; only null is replaced by the sentinel, so
            // callers can still tell the two apart.
            await cache.Set(key, jsonResult ?? NullSentinel, DefaultCacheDurationSeconds);
            return jsonResult;
        }
        public async Task<SiteMessage> GetSiteMessage(string userEmail, int buildNumber)
        {
            var url = $"{baseUrl}/api/hosts/v1/{this.hostId}/site/GetMessage?userEmail={Uri.EscapeDataString(userEmail)}&buildNumber={buildNumber}";
            // The key includes host id, raw email and build number, so each user and build pair is
            // cached separately; the email is not lowercased here.
            var cacheKey = $"siteMessage:{this.hostId}:{userEmail}:{buildNumber}";
            var jsonResult = await FetchThroughCache(url, cacheKey);
            // Both a null reply and an empty body produce SiteMessage.Empty instead of null.
            if (string.IsNullOrEmpty(jsonResult)) return SiteMessage.Empty;
            return JsonConvert.DeserializeObject<SiteMessage>(jsonResult, SpecificationSerializer.serializerSettings);
        }

        /// <summary>
        /// Fire-and-forget registration: nothing is cached or evicted, and a failed request
        /// surfaces as the exception from AjaxCreateOrModify.
        /// </summary>
        public async Task RegisterSite(SiteMetrics siteMetrics)
        {
            string url = baseUrl + "/api/hosts/v1/" + this.hostId + "/site/RegisterSite";
            string data = JsonConvert.SerializeObject(siteMetrics, SpecificationSerializer.serializerSettings);
            await AjaxUtils.AjaxCreateOrModify(AjaxMethod.POST, url, data, authHeader);
        }
        #endregion


        #region Not supported in remote storage
        /// <summary>
        /// These members are not async, so the exception is thrown directly at the call rather than
        /// returned inside a faulted Task.
        /// </summary>
        public Task CreateHost(HostEntity host) => throw new NotSupportedException();
        public Task UpdateHost(HostEntity host) => throw new NotSupportedException();
        public Task<HostEntity> GetHost(string hostId) => throw new NotSupportedException();
        public Task DeleteHost(string hostId) => throw new NotSupportedException();
        public Task<bool> DoesHostOwnApp(string hostId, string appId) => throw new NotSupportedException();
        public Task AddHostAppOwnership(string hostId, string appId) => throw new NotSupportedException();
        public Task DeleteHostAppOwnership(string hostId, string appId) => throw new NotSupportedException();
        public Task<bool> CanCreateDatabase() => throw new NotSupportedException();
        public Task CreateDatabase(DatabaseEntity database) => throw new NotSupportedException();
        public Task<IEnumerable<DatabaseEntity>> GetDatabases(string createdBy) => throw new NotSupportedException();
        public Task<DatabaseEntity> GetDatabase(string databaseId) => throw new NotSupportedException();
        public Task<DatabaseEntity> GetDatabase(string createdBy, string databaseId) => throw new NotSupportedException();
        public Task DeleteDatabase(string databaseId) => throw new NotSupportedException();
        public Task DeleteDatabase(string createdBy, string databaseId) => throw new NotSupportedException();
        public Task ClearDatabaseOwnership(string applicationId, string connectionName) => throw new NotSupportedException();
        public Task<UserProfileEntity> GetOrCreateUserProfile(string email, string fullName, string identityProvider, string identityProviderUserId) => throw new NotSupportedException();
        public Task<UserProfileEntity> GetUserProfileByEmail(string email) => throw new NotSupportedException();
        public Task UpdateLastLoginDate(string email) => throw new NotSupportedException();
        public Task SetUserProfileDisabled(string email, bool isDisabled) => throw new NotSupportedException();
        #endregion

        #region Dashboards
        /// <summary>
        /// A new dashboard only changes the list, so only the list key is evicted.
        /// </summary>
        public async Task CreateDashboard(string appId, Zenrilin.Specification.Dashboard dashboard)
        {
            string url = $"{baseUrl}/api/hosts/v1/{hostId}/apps/{appId}/dashboards/CreateDashboard";
            string data = JsonConvert.SerializeObject(dashboard, SpecificationSerializer.serializerSettings);
            await AjaxUtils.AjaxCreateOrModify(AjaxMethod.POST, url, data, authHeader);
            await cache.Remove(GetDashboardListKey(appId));
        }

        public async Task UpdateDashboard(string appId, Zenrilin.Specification.Dashboard dashboard)
        {
            // The name comes from the dashboard being sent, and the same unescaped name picks the
            // single-dashboard cache key.
            string encodedName = Uri.EscapeDataString(dashboard.DashboardName);
            string url = $"{baseUrl}/api/hosts/v1/{hostId}/apps/{appId}/dashboards/UpdateDashboard?dashboardName={encodedName}";
            string data = JsonConvert.SerializeObject(dashboard, SpecificationSerializer.serializerSettings);
            await AjaxUtils.AjaxCreateOrModify(AjaxMethod.PUT, url, data, authHeader);
            await cache.Remove(GetDashboardKey(appId, dashboard.DashboardName));
            await cache.Remove(GetDashboardListKey(appId));
        }

        public async Task<IEnumerable<Zenrilin.Specification.Dashboard>> GetDashboards(string appId)
        {
            string url = $"{baseUrl}/api/hosts/v1/{hostId}/apps/{appId}/dashboards/GetDashboards";
            return JsonConvert.DeserializeObject<IEnumerable<Zenrilin.Specification.Dashboard>>(
                await FetchThroughCache(url, GetDashboardListKey(appId)),
                SpecificationSerializer.serializerSettings);
        }

        public async Task<Zenrilin.Specification.Dashboard> GetDashboard(string appId, string dashboardName)
        {
            string encodedName = Uri.EscapeDataString(dashboardName);
            string url = $"{baseUrl}/api/hosts/v1/{hostId}/apps/{appId}/dashboards/GetDashboard?dashboardName={encodedName}";
            return JsonConvert.DeserializeObject<Zenrilin.Specification.Dashboard>(
                await FetchThroughCache(url, GetDashboardKey(appId, dashboardName)),
                SpecificationSerializer.serializerSettings);
        }

        /// <summary>
        /// Sends the new name both in the query and as a JSON string body with PATCH; the entry
        /// under the old name and the list are evicted afterwards.
        /// </summary>
        public async Task RenameDashboard(string appId, string oldName, string newName)
        {
            string encodedOldName = Uri.EscapeDataString(oldName);
            string encodedNewName = Uri.EscapeDataString(newName);
            string url = $"{baseUrl}/api/hosts/v1/{hostId}/apps/{appId}/dashboards/RenameDashboard?dashboardName={encodedOldName}&newName={encodedNewName}";
            string newNameBody = JsonConvert.SerializeObject(newName, SpecificationSerializer.serializerSettings);
            await AjaxUtils.AjaxCreateOrModify(AjaxMethod.PATCH, url, newNameBody, authHeader);
            await cache.Remove(GetDashboardKey(appId, oldName));
            await cache.Remove(GetDashboardListKey(appId));
        }

        /// <summary>
        /// Settings change both the dashboard entry and any list that embeds it, so both keys are
        /// evicted.
        /// </summary>
        public async Task UpdateDashboardSettings(string appId, string dashboardName, DashboardSettings settings)
        {
            string encodedName = Uri.EscapeDataString(dashboardName);
            string url = $"{baseUrl}/api/hosts/v1/{hostId}/apps/{appId}/dashboards/UpdateDashboardSettings?dashboardName={encodedName}";
            string data = JsonConvert.SerializeObject(settings, SpecificationSerializer.serializerSettings);
            await AjaxUtils.AjaxCreateOrModify(AjaxMethod.PATCH, url, data, authHeader);
            await cache.Remove(GetDashboardKey(appId, dashboardName));
            await cache.Remove(GetDashboardListKey(appId));
        }

        /// <summary>
        /// Same pattern as the other deletes: remote delete first, then eviction of the item and
        /// list keys.
        /// </summary>
        public async Task DeleteDashboard(string appId, string dashboardName)
        {
            string encodedName = Uri.EscapeDataString(dashboardName);
            string url = $"{baseUrl}/api/hosts/v1/{hostId}/apps/{appId}/dashboards/DeleteDashboard?dashboardName={encodedName}";
            await AjaxUtils.AjaxDelete(url, authHeader);
            await cache.Remove(GetDashboardKey(appId, dashboardName));
            await cache.Remove(GetDashboardListKey(appId));
        }

        /// <summary>
        /// Keys are case-sensitive on the dashboard name.
        /// </summary>
        private static string GetDashboardKey(string appId, string dashboardName) => $"Dashboard:{appId}:{dashboardName}";
        private static string GetDashboardListKey(string appId) => $"Dashboards:{appId}";
        #endregion

        #region Forms
        /// <summary>
        /// A new form only changes the list, so only the list key is evicted.
        /// </summary>
        public async Task CreateForm(string appId, Zenrilin.Specification.Form form)
        {
            string url = $"{baseUrl}/api/hosts/v1/{hostId}/apps/{appId}/forms/CreateForm";
            string data = JsonConvert.SerializeObject(form, SpecificationSerializer.serializerSettings);
            await AjaxUtils.AjaxCreateOrModify(AjaxMethod.POST, url, data, authHeader);
            await cache.Remove(GetFormListKey(appId));
        }

        /// <summary>
        /// The name comes from the form being sent, and the same unescaped name picks the
        /// single-form cache key.
        /// </summary>
        public async Task UpdateForm(string appId, Zenrilin.Specification.Form form)
        {
            string encodedName = Uri.EscapeDataString(form.FormName);
            string url = $"{baseUrl}/api/hosts/v1/{hostId}/apps/{appId}/forms/UpdateForm?formName={encodedName}";
            string data = JsonConvert.SerializeObject(form, SpecificationSerializer.serializerSettings);
            await AjaxUtils.AjaxCreateOrModify(AjaxMethod.PUT, url, data, authHeader);
            await cache.Remove(GetFormKey(appId, form.FormName));
            await cache.Remove(GetFormListKey(appId));
        }

        public async Task<IEnumerable<Zenrilin.Specification.Form>> GetForms(string appId)
        {
            string url = $"{baseUrl}/api/hosts/v1/{hostId}/apps/{appId}/forms/GetForms";
            return JsonConvert.DeserializeObject<IEnumerable<Zenrilin.Specification.Form>>(
                await FetchThroughCache(url, GetFormListKey(appId)),
                SpecificationSerializer.serializerSettings);
        }

        public async Task<Zenrilin.Specification.Form> GetForm(string appId, string formName)
        {
            string encodedName = Uri.EscapeDataString(formName);
            string url = $"{baseUrl}/api/hosts/v1/{hostId}/apps/{appId}/forms/GetForm?formName={encodedName}";
            return JsonConvert.DeserializeObject<Zenrilin.Specification.Form>(
                await FetchThroughCache(url, GetFormKey(appId, formName)),
                SpecificationSerializer.serializerSettings);
        }

        /// <summary>
        /// Rename goes in the query with no body; the old-name entry and the list are evicted.
        /// </summary>
        public async Task RenameForm(string appId, string oldName, string newName)
        {
            string encodedOldName = Uri.EscapeDataString(oldName);
            string encodedNewName = Uri.EscapeDataString(newName);
            string url = $"{baseUrl}/api/hosts/v1/{hostId}/apps/{appId}/forms/RenameForm?formName={encodedOldName}&newName={encodedNewName}";
            await AjaxUtils.AjaxCreateOrModify(AjaxMethod.POST, url, null, authHeader);
            await cache.Remove(GetFormKey(appId, oldName));
            await cache.Remove(GetFormListKey(appId));
        }

        public async Task DeleteForm(string appId, string formName)
        {
            string encodedName = Uri.EscapeDataString(formName);
            string url = $"{baseUrl}/api/hosts/v1/{hostId}/apps/{appId}/forms/DeleteForm?formName={encodedName}";
            await AjaxUtils.AjaxDelete(url, authHeader);
            await cache.Remove(GetFormKey(appId, formName));
            await cache.Remove(GetFormListKey(appId));
        }

        /// <summary>
        /// Keys are case-sensitive on the form name.
        /// </summary>
        private static string GetFormKey(string appId, string formName) => $"Form:{appId}:{formName}";
        private static string GetFormListKey(string appId) => $"Forms:{appId}";
        #endregion

        #region Host Owners
        /// <summary>
        /// The hostId parameter hides the field, so the URL and cache key use the caller's host,
        /// not the configured one. UrlEncode turns a space into +, where Uri.EscapeDataString would
        /// give %20.
        /// </summary>
        public async Task<bool> IsHostOwner(string hostId, string owner)
        {
            string encodedOwner = System.Web.HttpUtility.UrlEncode(owner);
            string url = $"{this.baseUrl}/api/hosts/v1/{hostId}/owners/IsHostOwner?owner={encodedOwner}";
            // The cache key uses the owner as given, so the same owner in different letter case
            // gets separate cached answers.
            var jsonResult = await this.FetchThroughCache(url, GetHostOwnerCheckKey(hostId, owner));
            // The reply text, true or false, is parsed as a JSON boolean.
            return JsonConvert.DeserializeObject<bool>(jsonResult, SpecificationSerializer.serializerSettings);
        }

        /// <summary>
        /// Adding changes both the yes-or-no check for this owner and the owner list, so both keys
        /// are evicted.
        /// </summary>
        public async Task AddHostOwner(string hostId, string owner)
        {
            string encodedOwner = System.Web.HttpUtility.UrlEncode(owner);
            string url = $"{this.baseUrl}/api/hosts/v1/{hostId}/owners/AddHostOwner?owner={encodedOwner}";
            await AjaxUtils.AjaxCreateOrModify(AjaxMethod.PUT, url, null, authHeader);
            await cache.Remove(GetHostOwnerCheckKey(hostId, owner));
            await cache.Remove(GetHostOwnersKey(hostId));
        }

        /// <summary>
        /// Mirrors AddHostOwner: remote delete, then eviction of the check and list keys for the
        /// given host.
        /// </summary>
        public async Task DeleteHostOwner(string hostId, string owner)
        {
            string encodedOwner = System.Web.HttpUtility.UrlEncode(owner);
            string url = $"{this.baseUrl}/api/hosts/v1/{hostId}/owners/DeleteHostOwner?owner={encodedOwner}";
            await AjaxUtils.AjaxDelete(url, authHeader);
            await cache.Remove(GetHostOwnerCheckKey(hostId, owner));
            await cache.Remove(GetHostOwnersKey(hostId));
        }

        /// <summary>
        /// Cached per host id passed in, which may differ from the configured host.
        /// </summary>
        public async Task<IEnumerable<string>> GetHostOwners(string hostId)
        {
            string url = this.baseUrl + "/api/hosts/v1/" + hostId + "/owners/GetHostOwners";
            var result = await this.FetchThroughCache(url, GetHostOwnersKey(hostId));
            return JsonConvert.DeserializeObject<IEnumerable<string>>(result, SpecificationSerializer.serializerSettings);
        }

        /// <summary>
        /// Throws synchronously at the call, like the members in the unsupported region.
        /// </summary>
        public Task<IEnumerable<string>> GetOwnedHosts(string owner)
            => throw new NotSupportedException();

        private static string GetHostOwnerCheckKey(string hostId, string owner) => $"HostOwner:{hostId}:{owner}";
        private static string GetHostOwnersKey(string hostId) => $"HostOwners:{hostId}";
        #endregion

        #region OTP authentication
        /// <summary>
        /// Sends a one-time-code email and reports a 400 reply as an unsuccessful result instead of
        /// an exception.
        /// </summary>
        public async Task<OtpSendResult> SendOtpEmail(string email)
        {
            // The product id placed in the query is chosen by the IsReportr setting, so the same
            // call serves either product.
            string productId = ApplicationSettings.IsReportr
                ? AppConstants.ReportrProductId
                : AppConstants.VisualDBProductId;
            string url = $"{this.baseUrl}/api/hosts/v1/{this.hostId}/otp/SendOtpEmail?email={Uri.EscapeDataString(email)}&productId={productId}";
            try
            {
                await AjaxUtils.AjaxCreateOrModify(AjaxMethod.POST, url, null, authHeader);
                return new OtpSendResult { Success = true };
            }
            catch (AjaxException ex) when (ex.StatusCode == 400)
            {
                // The exception message is expected to hold the JSON error body, whose Error field
                // becomes the returned message.
                var errorResponse = JsonConvert.DeserializeObject<ErrorResult>(ex.Message, SpecificationSerializer.serializerSettings);
                return new OtpSendResult { Success = false, ErrorMessage = errorResponse.Error };
            }
        }

        /// <summary>
        /// No try block here, so any failed status, including 400, reaches the caller as an
        /// exception; the reply is not cached.
        /// </summary>
        public async Task<OtpVerificationResult> VerifyOtpCode(string email, string otpCode)
        {
            string url = $"{this.baseUrl}/api/hosts/v1/{this.hostId}/otp/VerifyOtpCode?email={Uri.EscapeDataString(email)}&otpCode={Uri.EscapeDataString(otpCode)}";
            var jsonResult = await AjaxUtils.AjaxCreateOrModify(AjaxMethod.POST, url, null, authHeader);
            return JsonConvert.DeserializeObject<OtpVerificationResult>(jsonResult, SpecificationSerializer.serializerSettings);
        }

        public async Task<OtpProfileResult> SubmitOtpProfile(string otpToken, UserProfileInfo profileInfo)
        {
            // The token is escaped into the query while the profile travels as a JSON body.
            string url = $"{this.baseUrl}/api/hosts/v1/{this.hostId}/otp/SubmitOtpProfile?otpToken={Uri.EscapeDataString(otpToken)}";
            string data = JsonConvert.SerializeObject(profileInfo, SpecificationSerializer.serializerSettings);
            try
            {
                var jsonResult = await AjaxUtils.AjaxCreateOrModify(AjaxMethod.POST, url, data, authHeader);
                var response = JsonConvert.DeserializeObject<OtpProfileResponse>(jsonResult, SpecificationSerializer.serializerSettings);
                // Only TokenPayload is copied from the parsed reply into the result.
                return new OtpProfileResult { Success = true, TokenPayload = response.TokenPayload };
            }
            catch (AjaxException ex) when (ex.StatusCode == 400)
            {
                // As in SendOtpEmail, a 400 is turned into Success false with the service's error
                // text, and any other failure propagates.
                var errorResponse = JsonConvert.DeserializeObject<ErrorResult>(ex.Message, SpecificationSerializer.serializerSettings);
                return new OtpProfileResult { Success = false, ErrorMessage = errorResponse.Error };
            }
        }
        #endregion

        #region Queries
        /// <summary>
        /// A new query only changes the list, so only the list key is evicted.
        /// </summary>
        public async Task CreateQuery(string appId, Zenrilin.Specification.Query query)
        {
            string url = $"{baseUrl}/api/hosts/v1/{hostId}/apps/{appId}/queries/CreateQuery";
            string data = JsonConvert.SerializeObject(query, SpecificationSerializer.serializerSettings);
            await AjaxUtils.AjaxCreateOrModify(AjaxMethod.POST, url, data, authHeader);
            await cache.Remove(GetQueryListKey(appId));
        }

        public async Task UpdateQuery(string appId, Zenrilin.Specification.Query query)
        {
            // The name comes from the query being sent, and the same unescaped name picks the
            // single-query cache key.
            string encodedName = Uri.EscapeDataString(query.QueryName);
            string url = $"{baseUrl}/api/hosts/v1/{hostId}/apps/{appId}/queries/UpdateQuery?queryName={encodedName}";
            string data = JsonConvert.SerializeObject(query, SpecificationSerializer.serializerSettings);
            await AjaxUtils.AjaxCreateOrModify(AjaxMethod.PUT, url, data, authHeader);
            await cache.Remove(GetQueryKey(appId, query.QueryName));
            await cache.Remove(GetQueryListKey(appId));
        }

        public async Task<IEnumerable<Zenrilin.Specification.Query>> GetQueries(string appId)
        {
            string url = $"{baseUrl}/api/hosts/v1/{hostId}/apps/{appId}/queries/GetQueries";
            return JsonConvert.DeserializeObject<IEnumerable<Zenrilin.Specification.Query>>(
                await FetchThroughCache(url, GetQueryListKey(appId)),
                SpecificationSerializer.serializerSettings);
        }

        public async Task<Zenrilin.Specification.Query> GetQuery(string appId, string queryName)
        {
            string encodedName = Uri.EscapeDataString(queryName);
            string url = $"{baseUrl}/api/hosts/v1/{hostId}/apps/{appId}/queries/GetQuery?queryName={encodedName}";
            return JsonConvert.DeserializeObject<Zenrilin.Specification.Query>(
                await FetchThroughCache(url, GetQueryKey(appId, queryName)),
                SpecificationSerializer.serializerSettings);
        }

        /// <summary>
        /// Sends the new name both in the query and as a JSON string body with PATCH, then evicts
        /// the old-name entry and the list.
        /// </summary>
        public async Task RenameQuery(string appId, string oldName, string newName)
        {
            string encodedOldName = Uri.EscapeDataString(oldName);
            string encodedNewName = Uri.EscapeDataString(newName);
            string url = $"{baseUrl}/api/hosts/v1/{hostId}/apps/{appId}/queries/RenameQuery?queryName={encodedOldName}&newName={encodedNewName}";
            string newNameBody = JsonConvert.SerializeObject(newName, SpecificationSerializer.serializerSettings);
            await AjaxUtils.AjaxCreateOrModify(AjaxMethod.PATCH, url, newNameBody, authHeader);
            await cache.Remove(GetQueryKey(appId, oldName));
            await cache.Remove(GetQueryListKey(appId));
        }

        /// <summary>
        /// Remote delete first, then eviction of the item and list keys.
        /// </summary>
        public async Task DeleteQuery(string appId, string queryName)
        {
            string encodedName = Uri.EscapeDataString(queryName);
            string url = $"{baseUrl}/api/hosts/v1/{hostId}/apps/{appId}/queries/DeleteQuery?queryName={encodedName}";
            await AjaxUtils.AjaxDelete(url, authHeader);
            await cache.Remove(GetQueryKey(appId, queryName));
            await cache.Remove(GetQueryListKey(appId));
        }

        /// <summary>
        /// Keys are case-sensitive on the query name.
        /// </summary>
        private static string GetQueryKey(string appId, string queryName) => $"Query:{appId}:{queryName}";
        private static string GetQueryListKey(string appId) => $"Queries:{appId}";
        #endregion

        #region Reports
        /// <summary>
        /// A new report only changes the list, so only the list key is evicted.
        /// </summary>
        public async Task CreateReport(string appId, Zenrilin.Specification.Report report)
        {
            string url = $"{baseUrl}/api/hosts/v1/{hostId}/apps/{appId}/reports/CreateReport";
            string data = JsonConvert.SerializeObject(report, SpecificationSerializer.serializerSettings);
            await AjaxUtils.AjaxCreateOrModify(AjaxMethod.POST, url, data, authHeader);
            await cache.Remove(GetReportListKey(appId));
        }

        public async Task UpdateReport(string appId, Zenrilin.Specification.Report report)
        {
            // The name comes from the report being sent, and the same unescaped name picks the
            // single-report cache key.
            string encodedName = Uri.EscapeDataString(report.ReportName);
            string url = $"{baseUrl}/api/hosts/v1/{hostId}/apps/{appId}/reports/UpdateReport?reportName={encodedName}";
            string data = JsonConvert.SerializeObject(report, SpecificationSerializer.serializerSettings);
            await AjaxUtils.AjaxCreateOrModify(AjaxMethod.PUT, url, data, authHeader);
            await cache.Remove(GetReportKey(appId, report.ReportName));
            await cache.Remove(GetReportListKey(appId));
        }

        public async Task<IEnumerable<Zenrilin.Specification.Report>> GetReports(string appId)
        {
            string url = $"{baseUrl}/api/hosts/v1/{hostId}/apps/{appId}/reports/GetReports";
            return JsonConvert.DeserializeObject<IEnumerable<Zenrilin.Specification.Report>>(
                await FetchThroughCache(url, GetReportListKey(appId)),
                SpecificationSerializer.serializerSettings);
        }

        public async Task<Zenrilin.Specification.Report> GetReport(string appId, string reportName)
        {
            string encodedName = Uri.EscapeDataString(reportName);
            string url = $"{baseUrl}/api/hosts/v1/{hostId}/apps/{appId}/reports/GetReport?reportName={encodedName}";
            return JsonConvert.DeserializeObject<Zenrilin.Specification.Report>(
                await FetchThroughCache(url, GetReportKey(appId, reportName)),
                SpecificationSerializer.serializerSettings);
        }

        /// <summary>
        /// Unlike RenameDashboard and RenameQuery, this sends the JSON string body with POST; the
        /// old-name entry and the list are evicted.
        /// </summary>
        public async Task RenameReport(string appId, string oldName, string newName)
        {
            string encodedOldName = Uri.EscapeDataString(oldName);
            string encodedNewName = Uri.EscapeDataString(newName);
            string url = $"{baseUrl}/api/hosts/v1/{hostId}/apps/{appId}/reports/RenameReport?reportName={encodedOldName}&newName={encodedNewName}";
            string newNameBody = JsonConvert.SerializeObject(newName, SpecificationSerializer.serializerSettings);
            await AjaxUtils.AjaxCreateOrModify(AjaxMethod.POST, url, newNameBody, authHeader);
            await cache.Remove(GetReportKey(appId, oldName));
            await cache.Remove(GetReportListKey(appId));
        }

        /// <summary>
        /// Remote delete first, then eviction of the item and list keys.
        /// </summary>
        public async Task DeleteReport(string appId, string reportName)
        {
            string encodedName = Uri.EscapeDataString(reportName);
            string url = $"{baseUrl}/api/hosts/v1/{hostId}/apps/{appId}/reports/DeleteReport?reportName={encodedName}";
            await AjaxUtils.AjaxDelete(url, authHeader);
            await cache.Remove(GetReportKey(appId, reportName));
            await cache.Remove(GetReportListKey(appId));
        }

        /// <summary>
        /// Keys are case-sensitive on the report name.
        /// </summary>
        private static string GetReportKey(string appId, string reportName) => $"Report:{appId}:{reportName}";
        private static string GetReportListKey(string appId) => $"Reports:{appId}";
        #endregion

        #region Sheets
        /// <summary>
        /// The userId goes into the query as given; only the per-app list is evicted, since a new
        /// sheet has no per-user entry to replace.
        /// </summary>
        public async Task CreateSheet(string appId, Zenrilin.Specification.Sheet sheet, string userId)
        {
            string url = $"{baseUrl}/api/hosts/v1/{hostId}/apps/{appId}/sheets/CreateSheet?userId={userId}";
            string data = JsonConvert.SerializeObject(sheet, SpecificationSerializer.serializerSettings);
            await AjaxUtils.AjaxCreateOrModify(AjaxMethod.POST, url, data, authHeader);
            await cache.Remove(GetSheetListKey(appId));
        }

        public async Task UpdateSheet(string appId, Zenrilin.Specification.Sheet sheet, string userId)
        {
            string encodedName = Uri.EscapeDataString(sheet.SheetName);
            string url = $"{baseUrl}/api/hosts/v1/{hostId}/apps/{appId}/sheets/UpdateSheet?sheetName={encodedName}&userId={userId}";
            string data = JsonConvert.SerializeObject(sheet, SpecificationSerializer.serializerSettings);
            await AjaxUtils.AjaxCreateOrModify(AjaxMethod.PUT, url, data, authHeader);
            // Evicts only this user's cached copy of the sheet; entries cached for the same sheet
            // under other user ids stay until they expire.
            await cache.Remove(GetSheetKey(appId, sheet.SheetName, userId));
            await cache.Remove(GetSheetListKey(appId));
        }

        /// <summary>
        /// The list is cached per app only, with no user id, so all users share one cached list.
        /// </summary>
        public async Task<IEnumerable<Zenrilin.Specification.Sheet>> GetSheets(string appId)
        {
            string url = $"{baseUrl}/api/hosts/v1/{hostId}/apps/{appId}/sheets/GetSheets";
            return JsonConvert.DeserializeObject<IEnumerable<Zenrilin.Specification.Sheet>>(
                await FetchThroughCache(url, GetSheetListKey(appId)),
                SpecificationSerializer.serializerSettings);
        }

        /// <summary>
        /// Each user id gets its own cached copy, keyed by app, sheet name and user.
        /// </summary>
        public async Task<Zenrilin.Specification.Sheet> GetSheet(string appId, string sheetName, string userId)
        {
            string encodedName = Uri.EscapeDataString(sheetName);
            string url = $"{baseUrl}/api/hosts/v1/{hostId}/apps/{appId}/sheets/GetSheet?sheetName={encodedName}&userId={userId}";
            return JsonConvert.DeserializeObject<Zenrilin.Specification.Sheet>(
                await FetchThroughCache(url, GetSheetKey(appId, sheetName, userId)),
                SpecificationSerializer.serializerSettings);
        }

        /// <summary>
        /// Sends the new name in the query and as a JSON string body with POST, then evicts the
        /// calling user's old-name entry and the list.
        /// </summary>
        public async Task RenameSheet(string appId, string oldName, string newName, string userId)
        {
            string encodedOldName = Uri.EscapeDataString(oldName);
            string encodedNewName = Uri.EscapeDataString(newName);
            string url = $"{baseUrl}/api/hosts/v1/{hostId}/apps/{appId}/sheets/RenameSheet?sheetName={encodedOldName}&newName={encodedNewName}&userId={userId}";
            string newNameBody = JsonConvert.SerializeObject(newName, SpecificationSerializer.serializerSettings);
            await AjaxUtils.AjaxCreateOrModify(AjaxMethod.POST, url, newNameBody, authHeader);
            await cache.Remove(GetSheetKey(appId, oldName, userId));
            await cache.Remove(GetSheetListKey(appId));
        }

        /// <summary>
        /// Remote delete first, then eviction of this user's entry and the list.
        /// </summary>
        public async Task DeleteSheet(string appId, string sheetName, string userId)
        {
            string encodedName = Uri.EscapeDataString(sheetName);
            string url = $"{baseUrl}/api/hosts/v1/{hostId}/apps/{appId}/sheets/DeleteSheet?sheetName={encodedName}&userId={userId}";
            await AjaxUtils.AjaxDelete(url, authHeader);
            await cache.Remove(GetSheetKey(appId, sheetName, userId));
            await cache.Remove(GetSheetListKey(appId));
        }

        /// <summary>
        /// The user id is the last key segment, so the same sheet name is cached once per user.
        /// </summary>
        private static string GetSheetKey(string appId, string sheetName, string userId) => $"Sheet:{appId}:{sheetName}:{userId}";
        private static string GetSheetListKey(string appId) => $"Sheets:{appId}";
        #endregion

    }
}
