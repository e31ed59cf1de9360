/*
 * Defines the plain records the storage layer works with: app grants, connections, dashboards,
 * databases, forms, hosts, orgs, payments, queries, reports, sheets, subscriptions and user
 * profiles. Most specifications and dates are held as strings. Roles names five access levels and,
 * for each one, which levels include it. StorageUtils sits between callers and IStorage. It
 * encrypts a connection's password with ApplicationSettings.EncryptionKey before storage sees it,
 * and decrypts it only when a single connection is read back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Azure.Data.Tables;
using Zenrilin.Models;
using Zenrilin.Specification;

namespace Zenrilin.Models
{
    /// <summary>
    /// A grant of roles on an app to a user or email domain, carrying the app's display fields
    /// alongside. EmailOrDomain is always stored lowercased, and UserRoles only accepts a valid
    /// comma-separated role list.
    /// </summary>
    public class AuthorizationEntity
    {
        private string roles;
        private string emailOrDomain;

        public string AppId { get; set; }

        public string AppName { get; set; }

        public string Description { get; set; }

        public string Icon { get; set; }

        public string Color { get; set; }

        public string EmailOrDomain
        {
            get
            {
                return emailOrDomain;
            }
            set
            {
                emailOrDomain = value?.ToLowerInvariant();
            }
        }

        public string UserName { get; set; }

        public string UserRoles
        {
            get { return roles; }
            set
            {
                // When this throws, the field keeps its previous value.
                if (!AreValidUserRoles(value))
                {
                    throw new ArgumentException("value");
                }

                this.roles = value;
            }
        }

        /// <summary>
        /// Splits on commas without trimming and needs every part to match a role name exactly,
        /// case included. "Viewer,Builder" passes. "viewer", "Viewer, Builder" (leading space) and
        /// "Viewer,," (empty parts) all fail, and so do null and "".
        /// </summary>
        public static bool AreValidUserRoles(string roles)
        {
            if (!string.IsNullOrEmpty(roles))
            {
                return roles.Split(',').All(Roles.IsValidRole);
            }

            return false;
        }

        public string UserId { get; set; }

        public string HostId { get; set; }

        /// <summary>
        /// Copies only the app-level fields and HostId. This instance keeps its own EmailOrDomain,
        /// UserName, UserRoles and UserId. A null other throws NullReferenceException.
        /// </summary>
        public void CopyAppPropertiesFrom(AuthorizationEntity other)
        {
            AppId = other.AppId;
            AppName = other.AppName;
            Description = other.Description;
            Icon = other.Icon;
            Color = other.Color;
            HostId = other.HostId;
        }
    }

    /// <summary>
    /// Holds no password field, unlike ConnectionData.
    /// </summary>
    public class ConnectionEntity
    {
        public string Name { get; set; }

        public string Type { get; set; }

        public string Specification { get; set; }

        public string DatabaseId { get; set; }

        public string DatabaseCreatedAt { get; set; }
    }

    public class DashboardEntity
    {
        public string Name { get; set; }

        public string Id { get; set; }

        public string Description { get; set; }

        public string Specification { get; set; }
    }

    public class DatabaseEntity
    {
        public string Id { get; set; }

        public string CreatedBy { get; set; }

        public string CreatedAt { get; set; }

        public string ExternalId { get; set; }

        public string AppId { get; set; }
    }

    public class FormEntity
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Query { get; set; }

        public string Specification { get; set; }
    }

    public class HostAppEntity
    {
        public string HostId { get; set; }

        public string AppId { get; set; }
    }

    public class HostEntity
    {
        public string HostId { get; set; }

        public string HashedKey { get; set; }

        public string CreatedBy { get; set; }

        public string SiteMessage { get; set; }

        public string SiteMessageCategory { get; set; }

        public string MoreInfoUrl { get; set; }
    }

    public class HostOwnerEntity
    {
        public string HostId { get; set; }

        public string Owner { get; set; }
    }

    public class OrgEntity
    {
        public string OrgId { get; set; }

        public string Name { get; set; }
    }

    public class OrgHostEntity
    {
        public string HostId { get; set; }

        public string OrgId { get; set; }
    }

    public class OrgMemberEntity
    {
        public string Email { get; set; }

        public string OrgId { get; set; }

        public string Role { get; set; }
    }

    public class PaymentEntity
    {
        public string OrgId { get; set; }

        public string TransactionId { get; set; }

        public string SubscriptionId { get; set; }

        public string PaymentDate { get; set; }

        public int Amount { get; set; }

        public string Currency { get; set; }
    }

    public class QueryEntity
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Connection { get; set; }

        public bool IsCustomQuery { get; set; }

        public string Specification { get; set; }
    }

    public class ReportEntity
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Type { get; set; }

        public string Query { get; set; }

        public string Specification { get; set; }
    }

    public class SheetEntity
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Query { get; set; }

        public string Specification { get; set; }
    }

    public class SubscriptionEntity
    {
        public string OrgId { get; set; }

        public string SubscriptionId { get; set; }

        public string BillingCycle { get; set; }

        public string EndDate { get; set; }

        public string Status { get; set; }

        public string Product { get; set; }

        public int Count { get; set; }
    }

    public class UserProfileEntity
    {
        /// <summary>
        /// Constant strings for IdentityProvider, though that property itself accepts any string.
        /// </summary>
        public static readonly string IdentityProviderEmail = "Email";
        public static readonly string IdentityProviderGoogle = "Google";
        public static readonly string IdentityProviderMicrosoft = "Microsoft";

        public string Email { get; set; }

        public string Id { get; set; }

        public string FullName { get; set; }

        public string IdentityProvider { get; set; }

        public string IdentityProviderUserId { get; set; }
        
        public string FirstLoginDate { get; set; }

        public string LastLoginDate { get; set; }

        public bool IsDisabled { get; set; }
    }

    /// <summary>
    /// Five role names, ranked from least to most access: Viewer, User, Builder, DatabaseAdmin,
    /// Owner.
    /// </summary>
    public static class Roles
    {
        public const string Viewer = "Viewer";
        public const string User = "User";
        public const string Builder = "Builder";
        public const string DatabaseAdmin = "DatabaseAdmin";
        public const string Owner = "Owner";
        /// <summary>
        /// Each array holds one role plus every role ranked above it. GetRolesThatIncludeRole hands
        /// these same arrays to callers without copying them.
        /// </summary>
        private static readonly string[] ViewerOrBetter = new[] { Viewer, User, Builder, DatabaseAdmin, Owner };
        private static readonly string[] UserOrBetter = new[] { User, Builder, DatabaseAdmin, Owner };
        private static readonly string[] BuilderOrBetter = new[] { Builder, DatabaseAdmin, Owner };
        private static readonly string[] DatabaseAdminOrBetter = new[] { DatabaseAdmin, Owner };
        private static readonly string[] OwnerOrBetter = new[] { Owner };

        public static bool IsValidRole(string role)
        {
            // The comparison is exact and case-sensitive, so null and "viewer" both return false.
            return role == Viewer || role == User || role == Builder || role == DatabaseAdmin || role == Owner;
        }

        /// <summary>
        /// Returns every role that includes the given one. For example, Builder gives Builder,
        /// DatabaseAdmin and Owner, so a caller can test a held role against the result. Any other
        /// string, null included, falls to the default branch and throws ArgumentException.
        /// </summary>
        public static string[] GetRolesThatIncludeRole(string role)
        {
            switch (role)
            {
                case Viewer:
                    return ViewerOrBetter;

                case User:
                    return UserOrBetter;

                case Builder:
                    return BuilderOrBetter;

                case DatabaseAdmin:
                    return DatabaseAdminOrBetter;

                case Owner:
                    return OwnerOrBetter;

                default:
                    throw new ArgumentException();
            }
        }
    }

    /// <summary>
    /// Converts between Connection, which carries a clear password, and ConnectionData, which
    /// carries it encrypted, and passes the results to or from IStorage.
    /// </summary>
    public class StorageUtils
    {
        public static Connection ConvertConnection(ConnectionData connectionData)
        {
            // Decrypts with the same application key the other overload encrypts with. A null
            // connectionData throws here, before any decryption.
            string clearPassword = EncryptDecrypt.DecryptTextFromText(connectionData.EncryptedPassword, ApplicationSettings.EncryptionKey);

            // DatabaseId from the stored record is not carried over.
            return new Connection
            {
                ConnectionName = connectionData.Name,
                ProviderName = connectionData.Type,
                ConnectionString = connectionData.ConnectionString,
                UserName = connectionData.UserName,
                Password = clearPassword,
                DatabaseCreatedAt = connectionData.DatabaseCreatedAt
            };
        }

        /// <summary>
        /// The reverse conversion encrypts the password.
        /// </summary>
        public static ConnectionData ConvertConnection(Connection connection)
        {
            string encryptedPassword = EncryptDecrypt.EncryptTextAsText(connection.Password, ApplicationSettings.EncryptionKey);

            // DatabaseId and DatabaseCreatedAt are left unset on the returned record.
            return new ConnectionData
            {
                Name = connection.ConnectionName,
                Type = connection.ProviderName,
                ConnectionString = connection.ConnectionString,
                UserName = connection.UserName,
                EncryptedPassword = encryptedPassword
            };
        }

        /// <summary>
        /// Converts first, so along this path IStorage receives only the encrypted password.
        /// </summary>
        public static async Task CreateConnection(IStorage storage, string applicationId, Connection connection)
        {
            ConnectionData connectionData = ConvertConnection(connection);

            await storage.CreateConnection(applicationId, connectionData);
        }

        /// <summary>
        /// Like CreateConnection, but the encrypted record goes to storage as an update for appId.
        /// </summary>
        public static async Task UpdateConnection(IStorage storage, string appId, Connection connection)
        {
            ConnectionData connectionData = ConvertConnection(connection);

            await storage.UpdateConnection(appId, connectionData);
        }

        /// <summary>
        /// Listing builds each Connection from only its name, provider and creation time.
        /// Connection strings, user names and passwords are neither decrypted nor returned;
        /// GetConnection gives the full object for one name.
        /// </summary>
        public static async Task<IEnumerable<Connection>> GetConnections(IStorage storage, string appId)
        {
            IEnumerable<ConnectionData> connectionData = await storage.GetConnections(appId);

            // Select is lazy, so these objects are built each time the result is enumerated.
            return connectionData.Select(connection => new Connection
            {
                ConnectionName = connection.Name,
                ProviderName = connection.Type,
                DatabaseCreatedAt = connection.DatabaseCreatedAt
            });
        }

        /// <summary>
        /// Reads one record and decrypts its password through ConvertConnection. If storage returns
        /// null, that call throws NullReferenceException.
        /// </summary>
        public static async Task<Connection> GetConnection(IStorage storage, string applicationId, string connectionName)
        {
            ConnectionData connectionData = await storage.GetConnection(applicationId, connectionName);

            return ConvertConnection(connectionData);
        }
    }

    /// <summary>
    /// Storage-side form of a connection, with the password already encrypted. The five-argument
    /// constructor leaves DatabaseId and DatabaseCreatedAt unset.
    /// </summary>
    public class ConnectionData
    {
        public ConnectionData()
        {
        }

        public ConnectionData(string name, string type, string connectionString, string userName, string encryptedPassword)
        {
            Name = name;
            Type = type;
            ConnectionString = connectionString;
            UserName = userName;
            EncryptedPassword = encryptedPassword;
        }

        public string Name { get; set; }

        public string Type { get; set; }

        public string ConnectionString { get; set; }

        public string UserName { get; set; }

        public string EncryptedPassword { get; set; }

        public string DatabaseId { get; set; }

        public string DatabaseCreatedAt { get; set; }
    }
}
