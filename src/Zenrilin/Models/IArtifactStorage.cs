/*
 * Declares the asynchronous persistence contract for databases, per-application artifacts, user
 * profiles, authorizations, app properties, hosts, organizations, subscriptions and payments.
 * Connections, queries, sheets, forms, reports, dashboards and semantic layers are each addressed
 * by an application id plus a name. Each of these kinds offers create, update, list, get, rename
 * and delete, so a name is the key within one application. Other records are keyed by email, by a
 * single id, or by pairs such as host id with owner and org id with subscription id. Getters
 * declared with nullable results may report a missing record as null, while the rest promise a
 * value.
 */
using Zenrilin.Models;

namespace Zenrilin.Models;

public interface IArtifactStorage
{
    Task<bool> CanCreateDatabase();
    Task CreateDatabase(DatabaseEntity database);
    /// <summary>
    /// The two-argument GetDatabase and DeleteDatabase overloads add createdBy, scoping the lookup
    /// or deletion to one creator as GetDatabases does; the one-argument forms address a database
    /// by id alone.
    /// </summary>
    Task<IEnumerable<DatabaseEntity>> GetDatabases(string createdBy);
    Task<DatabaseEntity> GetDatabase(string databaseId);
    Task<DatabaseEntity> GetDatabase(string createdBy, string databaseId);
    Task DeleteDatabase(string databaseId);
    Task DeleteDatabase(string createdBy, string databaseId);

    Task CreateConnection(string applicationId, ConnectionEntity connection);
    Task UpdateConnection(string applicationId, ConnectionEntity connection);
    Task<IEnumerable<ConnectionEntity>> GetConnections(string applicationId);
    Task<ConnectionEntity> GetConnection(string applicationId, string connectionName);
    /// <summary>
    /// Rename takes the old and new names rather than an entity, matching the name-as-key lookups
    /// of GetConnection and DeleteConnection; queries, sheets, forms, reports, dashboards and
    /// semantic layers follow the same pattern.
    /// </summary>
    Task RenameConnection(string applicationId, string oldConnectionName, string newConnectionName);
    Task DeleteConnection(string applicationId, string connectionName);
    Task ClearDatabaseOwnership(string applicationId, string connectionName);

    Task CreateQuery(string applicationId, QueryEntity query);
    Task UpdateQuery(string applicationId, QueryEntity query);
    Task<IEnumerable<QueryEntity>> GetQueries(string applicationId);
    Task<QueryEntity> GetQuery(string applicationId, string queryName);
    Task RenameQuery(string applicationId, string oldQueryName, string newQueryName);
    Task DeleteQuery(string applicationId, string queryName);

    /// <summary>
    /// Unlike the other artifact Create and Update methods, the sheet versions return a SheetEntity
    /// to the caller instead of completing with no value.
    /// </summary>
    Task<SheetEntity> CreateSheet(string applicationId, SheetEntity sheet);
    Task<SheetEntity> UpdateSheet(string applicationId, SheetEntity sheet);
    Task<IEnumerable<SheetEntity>> GetSheets(string applicationId);
    Task<SheetEntity> GetSheet(string applicationId, string sheetName);
    /// <summary>
    /// Sheet views are one JSON string per application, sheet id and user id, while GetSheet,
    /// RenameSheet and DeleteSheet address sheets by name, so views and sheets use different keys.
    /// </summary>
    Task CreateOrUpdateSheetViews(string applicationId, string sheetId, string userId, string sheetViewsJson);
    Task<string> GetSheetViews(string applicationId, string sheetId, string userId);
    Task DeleteSheetViews(string applicationId, string sheetId, string userId);
    Task RenameSheet(string applicationId, string oldSheetName, string newSheetName);
    Task DeleteSheet(string applicationId, string sheetName);

    Task CreateForm(string applicationId, FormEntity form);
    Task UpdateForm(string applicationId, FormEntity form);
    Task<IEnumerable<FormEntity>> GetForms(string applicationId);
    Task<FormEntity> GetForm(string applicationId, string formName);
    Task RenameForm(string applicationId, string oldFormName, string newFormName);
    Task DeleteForm(string applicationId, string formName);

    Task CreateReport(string applicationId, ReportEntity report);
    Task UpdateReport(string applicationId, ReportEntity report);
    Task<IEnumerable<ReportEntity>> GetReports(string applicationId);
    Task<ReportEntity> GetReport(string applicationId, string reportName);
    Task RenameReport(string applicationId, string oldReportName, string newReportName);
    Task DeleteReport(string applicationId, string reportName);

    Task CreateDashboard(string applicationId, DashboardEntity dashboard);
    Task UpdateDashboard(string applicationId, DashboardEntity dashboard);
    Task<IEnumerable<DashboardEntity>> GetDashboards(string applicationId);
    Task<DashboardEntity> GetDashboard(string applicationId, string dashboardName);
    Task RenameDashboard(string applicationId, string oldDashboardName, string newDashboardName);
    Task UpdateDashboardSettings(string applicationId, string dashboardName, DashboardSettings dashboardSettings);
    Task DeleteDashboard(string applicationId, string dashboardName);

    Task CreateSemanticLayer(string applicationId, SemanticLayerEntity semanticLayer);
    Task UpdateSemanticLayer(string applicationId, SemanticLayerEntity semanticLayer);
    Task<IEnumerable<SemanticLayerEntity>> GetSemanticLayers(string applicationId);
    Task<SemanticLayerEntity> GetSemanticLayer(string applicationId, string semanticLayerName);
    Task RenameSemanticLayer(string applicationId, string oldName, string newName);
    Task DeleteSemanticLayer(string applicationId, string semanticLayerName);

    Task CreateUserProfile(UserProfileEntity profile);
    Task<UserProfileEntity?> GetUserProfileByEmail(string email);
    Task<UserProfileEntity> GetOrCreateUserProfile(string email, string fullName, string identityProvider, string identityProviderUserId);
    Task UpdateLastLoginDate(string email);
    Task SetUserProfileDisabled(string email, bool isDisabled);
    Task DeleteUserProfile(string email);

    Task CreateAuthorization(AuthorizationEntity authorization);
    /// <summary>
    /// UpdateUserInfo and UpdateAppInfo take loose strings instead of entities, so argument order
    /// matters: swapping, for example, icon and color still compiles but hands each value to the
    /// other parameter.
    /// </summary>
    Task UpdateUserInfo(string userEmail, string userName, string userId);
    Task UpdateAppInfo(string appId, string name, string desc, string icon, string color);
    /// <summary>
    /// Roles travel as one string, and authorizations are keyed by application id together with a
    /// value that may be an email or a domain.
    /// </summary>
    Task UpdateUserRoles(string emailOrDomain, string applicationId, string roles);
    Task DeleteApp(string applicationId);
    Task DeleteAppProperties(string applicationId);

    // Authorized apps/users
    Task<IEnumerable<AuthorizationEntity>> GetAuthorizedApps(string userEmail);
    Task<IEnumerable<AuthorizationEntity>> GetAuthorizedUsers(string applicationId);
    Task<AuthorizationEntity?> GetAuthorization(string applicationId, string emailOrDomain);
    Task DeleteAuthorization(string applicationId, string emailOrDomain);

    // AppProperty
    Task SetAppProperty(string appId, string propertyName, string propertyValue);
    /// <summary>
    /// The nullable result allows null when a property has no stored value.
    /// </summary>
    Task<string?> GetAppProperty(string appId, string propertyName);
    Task DeleteAppProperty(string appId, string propertyName);

    // Host
    Task CreateHost(HostEntity host);
    Task UpdateHost(HostEntity host);
    Task<HostEntity> GetHost(string hostId);
    Task DeleteHost(string hostId);
    Task<List<HostEntity>> GetHostsCreatedBy(string createdBy);

    // Host App
    Task CreateHostApp(HostAppEntity hostApp);
    Task<HostAppEntity?> GetHostApp(string hostId, string appId);
    Task DeleteHostApp(string hostId, string appId);

    // Host Owner
    Task CreateHostOwner(HostOwnerEntity hostOwner);
    Task<bool> IsHostOwner(string hostId, string owner);
    Task DeleteHostOwner(string hostId, string owner);
    Task<IEnumerable<string>> GetOwnedHosts(string owner);
    Task<IEnumerable<string>> GetHostOwners(string hostId);

    // Org
    Task CreateOrg(OrgEntity org);
    Task UpdateOrg(OrgEntity org);
    Task<OrgEntity?> GetOrg(string orgId);
    Task DeleteOrg(string orgId);

    // Org Member
    Task AddOrgMember(OrgMemberEntity orgMember);
    Task UpdateOrgMember(OrgMemberEntity orgMember);
    Task<OrgMemberEntity?> GetOrgMember(string email, string orgId);
    /// <summary>
    /// GetOrgIdForUser and GetOrgIdForHost each return a single nullable org id, while member and
    /// host links are keyed by pairs that include the org id.
    /// </summary>
    Task<string?> GetOrgIdForUser(string email);
    Task<List<OrgMemberEntity>> GetOrgMembers(string orgId);
    Task DeleteOrgMember(string email, string orgId);

    // Org Host
    Task AddOrgHost(OrgHostEntity orgHost);
    Task<OrgHostEntity?> GetOrgHost(string hostId, string orgId);
    Task<string?> GetOrgIdForHost(string hostId);
    Task<List<OrgHostEntity>> GetOrgHosts(string orgId);
    Task DeleteOrgHost(string hostId, string orgId);

    // Subscription
    Task CreateSubscription(SubscriptionEntity subscription);
    Task UpdateSubscription(SubscriptionEntity subscription);
    Task<SubscriptionEntity?> GetSubscription(string orgId, string subscriptionId);
    Task<List<SubscriptionEntity>> GetOrgSubscriptions(string orgId);
    Task DeleteSubscription(string orgId, string subscriptionId);

    // Payment
    Task CreatePayment(PaymentEntity payment);
    Task<PaymentEntity?> GetPayment(string orgId, string transactionId);
    Task<List<PaymentEntity>> GetOrgPayments(string orgId);
}
