/*
 * Declares the asynchronous storage contract for site registration, hosts, applications,
 * authorizations, users, databases, application artifacts, demo setup and sign-in by one-time
 * code. Its artifact groups follow the create, update, list, get, rename and delete pattern keyed
 * by application id and name, as IArtifactStorage does. Unlike IArtifactStorage, they exchange
 * Zenrilin.Specification objects and ConnectionData instead of entity records. The one-time-code
 * members form a sequence: SendOtpEmail first, then VerifyOtpCode, whose successful result carries
 * the token that SubmitOtpProfile needs.
 */
using Zenrilin.Models;

namespace Zenrilin.Models;

public interface IStorage
{
    #region Site
    Task RegisterSite(SiteMetrics siteMetrics);
    /// <summary>
    /// The message can depend on both the user's email and the integer build number, since both are
    /// passed in.
    /// </summary>
    Task<SiteMessage> GetSiteMessage(string userEmail, int buildNumber);
    #endregion

    #region Host
    Task CreateHost(HostEntity host);
    Task UpdateHost(HostEntity host);
    Task<HostEntity> GetHost(string hostId);
    Task DeleteHost(string hostId);
    Task<bool> IsHostOwner(string hostId, string owner);
    Task AddHostOwner(string hostId, string owner);
    Task DeleteHostOwner(string hostId, string owner);
    Task<IEnumerable<string>> GetHostOwners(string hostId);
    Task<IEnumerable<string>> GetOwnedHosts(string owner);
    /// <summary>
    /// Host-to-app ownership is a pair of host id and app id, checked with DoesHostOwnApp and
    /// changed with AddHostAppOwnership and DeleteHostAppOwnership; host owners work the same way
    /// with an owner string.
    /// </summary>
    Task<bool> DoesHostOwnApp(string hostId, string appId);
    Task AddHostAppOwnership(string hostId, string appId);
    Task DeleteHostAppOwnership(string hostId, string appId);
    #endregion

    #region Application
    /// <summary>
    /// CreateApp starts from an AuthorizationEntity and returns a string; settings are not part of
    /// this call and go through UpdateAppSettings.
    /// </summary>
    Task<string> CreateApp(AuthorizationEntity authorization);
    Task UpdateAppSettings(string appId, AppSettings settings);
    Task SetAppProperty(string appId, string propertyName, string propertyValue);
    Task<string?> GetAppProperty(string appId, string propertyName);
    Task DeleteAppProperty(string appId, string propertyName);

    /// <summary>
    /// ResetPublicApiKey hands back a PublicApiKey object, while VerifyPublicApiKey takes the key
    /// as a plain string and answers with a bool.
    /// </summary>
    Task<Zenrilin.Models.PublicApiKey> ResetPublicApiKey(string appId);
    Task<bool> VerifyPublicApiKey(string appId, string apiKey);

    #endregion

    #region Authorization

    Task CreateAuthorization(AuthorizationEntity authorization);
    Task<IEnumerable<AuthorizationEntity>> GetAuthorizedUsers(string appId);
    /// <summary>
    /// UpdateUserRoles puts emailOrDomain before appId, the reverse of GetAuthorization and
    /// DeleteAuthorization; both are strings, so swapped arguments still compile. Roles are passed
    /// as one string.
    /// </summary>
    Task UpdateUserRoles(string emailOrDomain, string appId, string roles);
    Task<IEnumerable<AuthorizationEntity>> GetAuthorizedApps(string emailOrDomain);
    Task<AuthorizationEntity> GetAuthorization(string applicationId, string emailOrDomain);
    Task DeleteAuthorization(string applicationId, string emailOrDomain);

    #endregion

    #region User

    /// <summary>
    /// GetOrCreateUserProfile is declared with a non-nullable result and carries the
    /// identity-provider details, whereas GetUserProfileByEmail's nullable result allows null for
    /// an unknown email.
    /// </summary>
    Task<UserProfileEntity> GetOrCreateUserProfile(string email, string fullName, string identityProvider, string identityProviderUserId);
    Task<UserProfileEntity?> GetUserProfileByEmail(string email);
    Task UpdateLastLoginDate(string email);
    Task SetUserProfileDisabled(string email, bool isDisabled);

    #endregion

    #region Database
    Task DeleteApp(string applicationId);
    #endregion

    #region Database
    /// <summary>
    /// These database members have the same signatures as IArtifactStorage's, including the
    /// overloads scoped by createdBy.
    /// </summary>
    Task<bool> CanCreateDatabase();
    Task CreateDatabase(DatabaseEntity database);
    Task<IEnumerable<DatabaseEntity>> GetDatabases(string createdBy);
    Task<DatabaseEntity> GetDatabase(string databaseId);
    Task<DatabaseEntity> GetDatabase(string createdBy, string databaseId);
    Task DeleteDatabase(string databaseId);
    Task DeleteDatabase(string createdBy, string databaseId);

    #endregion

    #region Connection

    /// <summary>
    /// Connections travel as ConnectionData; ClearCachedConnectionList takes only an application id
    /// and has no counterpart in IArtifactStorage.
    /// </summary>
    Task CreateConnection(string applicationId, ConnectionData connection);
    Task UpdateConnection(string applicationId, ConnectionData connection);
    Task<IEnumerable<ConnectionData>> GetConnections(string applicationId);
    Task<ConnectionData> GetConnection(string applicationId, string connectionName);
    Task RenameConnection(string applicationId, string oldName, string newName);
    Task DeleteConnection(string applicationId, string connectionName);
    Task ClearDatabaseOwnership(string applicationId, string connectionName);
    Task ClearCachedConnectionList(string applicationId);
    #endregion

    #region Query

    Task CreateQuery(string applicationId, Zenrilin.Specification.Query query);
    Task UpdateQuery(string applicationId, Zenrilin.Specification.Query query);
    Task<IEnumerable<Zenrilin.Specification.Query>> GetQueries(string applicationId);
    Task<Zenrilin.Specification.Query> GetQuery(string applicationId, string queryName);
    Task RenameQuery(string applicationId, string oldName, string newName);
    Task DeleteQuery(string applicationId, string queryName);

    #endregion

    #region Form

    Task CreateForm(string applicationId, Zenrilin.Specification.Form form);
    Task UpdateForm(string applicationId, Zenrilin.Specification.Form form);
    Task<IEnumerable<Zenrilin.Specification.Form>> GetForms(string applicationId);
    Task<Zenrilin.Specification.Form> GetForm(string applicationId, string formName);
    Task RenameForm(string applicationId, string oldName, string newName);
    Task DeleteForm(string applicationId, string formName);

    #endregion

    #region Report

    Task CreateReport(string applicationId, Zenrilin.Specification.Report report);
    Task UpdateReport(string applicationId, Zenrilin.Specification.Report report);
    Task<IEnumerable<Zenrilin.Specification.Report>> GetReports(string applicationId);
    Task<Zenrilin.Specification.Report> GetReport(string applicationId, string reportName);
    Task RenameReport(string applicationId, string oldName, string newName);
    Task DeleteReport(string applicationId, string reportName);

    #endregion

    #region Sheet

    /// <summary>
    /// Every sheet call except GetSheets takes a userId, unlike the other artifact groups, so
    /// getting, saving, renaming and deleting a sheet are tied to a user while listing all sheets
    /// is not.
    /// </summary>
    Task CreateSheet(string applicationId, Zenrilin.Specification.Sheet sheet, string userId);
    Task UpdateSheet(string applicationId, Zenrilin.Specification.Sheet sheet, string userId);
    Task<IEnumerable<Zenrilin.Specification.Sheet>> GetSheets(string applicationId);
    Task<Zenrilin.Specification.Sheet> GetSheet(string applicationId, string sheetName, string userId);
    Task RenameSheet(string applicationId, string oldName, string newName, string userId);
    Task DeleteSheet(string applicationId, string sheetName, string userId);

    #endregion

    #region Dashboard

    Task CreateDashboard(string applicationId, Zenrilin.Specification.Dashboard dashboard);
    Task UpdateDashboard(string applicationId, Zenrilin.Specification.Dashboard dashboard);
    Task<IEnumerable<Zenrilin.Specification.Dashboard>> GetDashboards(string applicationId);
    Task<Zenrilin.Specification.Dashboard> GetDashboard(string applicationId, string dashboardName);
    Task RenameDashboard(string applicationId, string oldName, string newName);
    /// <summary>
    /// Takes only DashboardSettings for a dashboard found by name, rather than a whole Dashboard as
    /// UpdateDashboard does.
    /// </summary>
    Task UpdateDashboardSettings(string appId, string dashboardName, DashboardSettings dashboardSettings);
    Task DeleteDashboard(string applicationId, string dashboardName);

    #endregion
    #region Semantic layer
    Task CreateSemanticLayer(string applicationId, Zenrilin.Specification.SemanticLayer semanticLayer);
    Task UpdateSemanticLayer(string applicationId, Zenrilin.Specification.SemanticLayer semanticLayer);
    Task<IEnumerable<Zenrilin.Specification.SemanticLayer>> GetSemanticLayers(string applicationId);
    Task<Zenrilin.Specification.SemanticLayer> GetSemanticLayer(string applicationId, string semanticLayerName);
    Task RenameSemanticLayer(string applicationId, string oldName, string newName);
    Task DeleteSemanticLayer(string applicationId, string semanticLayerName);
    #endregion

    /// <summary>
    /// Adds the demo app's artifacts (self-hosted sites get them from the hosted service).
    /// </summary>
    Task SetupDemoArtifacts(string appId, bool isReportr);

    #region OTP
    /// <summary>
    /// SendOtpEmail reports its outcome through an OtpSendResult, so a caller checks that result
    /// before asking the user for the code.
    /// </summary>
    Task<Zenrilin.Auth.OtpSendResult> SendOtpEmail(string email);

    /// <summary>
    /// Validates an OTP code for a user's email address
    /// </summary>
    /// <param name="email">User's email address</param>
    /// <param name="otpCode">OTP code provided by the user</param>
    /// <returns>OTP verification result with success status and OTP token if successful</returns>
    Task<Zenrilin.Auth.OtpVerificationResult> VerifyOtpCode(string email, string otpCode);

    /// <summary>
    /// Submits additional profile information after OTP verification
    /// </summary>
    /// <param name="otpToken">OTP token received from successful verification</param>
    /// <param name="profileInfo">Additional user profile information</param>
    /// <returns>Profile submission result with success status and auth token if successful</returns>
    Task<Zenrilin.Auth.OtpProfileResult> SubmitOtpProfile(string otpToken, Zenrilin.Auth.UserProfileInfo profileInfo);
    #endregion
}
