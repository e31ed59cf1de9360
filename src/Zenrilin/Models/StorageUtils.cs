/*
 * Converts between stored connection records and specification connections. Passwords are
 * encrypted with ApplicationSettings.EncryptionKey on the way into an IStorage and decrypted on
 * the way out. The create and update helpers convert a connection first and then call storage. The
 * single-connection getter returns a decrypted connection, while the list getter returns only
 * names and metadata. A separate helper trims app grants to those belonging to this site.
 */
using Zenrilin;

namespace Zenrilin.Models
{
    public class StorageUtils
    {
        /// <summary>
        /// On a self-hosted site the input sequence is returned as is; otherwise only grants whose
        /// HostId is null or empty are kept, copied into a list.
        /// </summary>
        public static IEnumerable<AuthorizationEntity> FilterAppsForThisSite(IEnumerable<AuthorizationEntity> apps)
        {
            if (ApplicationSettings.IsSelfHosted)
            {
                return apps;
            }

            // Given grants with HostId null, "" and "h1", the first two are kept.
            return apps.Where(app => string.IsNullOrEmpty(app.HostId)).ToList();
        }

        /// <summary>
        /// Decrypts the stored password and copies the name, the type (as ProviderName), the
        /// connection string, the user name and the database creation time; DatabaseId is not
        /// carried over.
        /// </summary>
        public static Specification.Connection ConvertConnection(ConnectionData connectionData)
        {
            string password = EncryptDecrypt.DecryptTextFromText(connectionData.EncryptedPassword, ApplicationSettings.EncryptionKey);

            return new Specification.Connection()
            {
                ConnectionName = connectionData.Name,
                ProviderName = connectionData.Type,
                ConnectionString = connectionData.ConnectionString,
                UserName = connectionData.UserName,
                Password = password,
                DatabaseCreatedAt = connectionData.DatabaseCreatedAt
            };
        }

        /// <summary>
        /// Encrypts the plain password with the same application key; DatabaseId and
        /// DatabaseCreatedAt stay null in the returned record.
        /// </summary>
        public static ConnectionData ConvertConnection(Specification.Connection connection)
        {
            string encryptedPassword = EncryptDecrypt.EncryptTextAsText(connection.Password, ApplicationSettings.EncryptionKey);

            return new ConnectionData()
            {
                Name = connection.ConnectionName,
                Type = connection.ProviderName,
                ConnectionString = connection.ConnectionString,
                UserName = connection.UserName,
                EncryptedPassword = encryptedPassword
            };
        }

        /// <summary>
        /// Converts the connection first, so storage receives the password only in encrypted form.
        /// </summary>
        public static async Task CreateConnection(IStorage storage, string applicationId, Specification.Connection connection)
        {
            ConnectionData connectionData = ConvertConnection(connection);
            await storage.CreateConnection(applicationId, connectionData);
        }

        /// <summary>
        /// Performs the same conversion as CreateConnection and then updates the stored record; the
        /// record's DatabaseId and DatabaseCreatedAt are left null.
        /// </summary>
        public static async Task UpdateConnection(IStorage storage, string appId, Specification.Connection connection)
        {
            ConnectionData connectionData = ConvertConnection(connection);
            await storage.UpdateConnection(appId, connectionData);
        }

        /// <summary>
        /// Each result carries only the name, provider and database creation time, with no
        /// connection string, user name or password; use GetConnection to get a usable connection.
        /// The Select runs lazily, each time the result is enumerated.
        /// </summary>
        public static async Task<IEnumerable<Specification.Connection>> GetConnections(IStorage storage, string appId)
        {
            var connections = await storage.GetConnections(appId);

            return connections.Select(connection => new Specification.Connection()
            {
                ConnectionName = connection.Name,
                ProviderName = connection.Type,
                DatabaseCreatedAt = connection.DatabaseCreatedAt,
            });
        }

        /// <summary>
        /// Fetches one stored record and returns it as a full connection with the password
        /// decrypted.
        /// </summary>
        public static async Task<Specification.Connection> GetConnection(IStorage storage, string applicationId, string connectionName)
        {
            ConnectionData connectionData = await storage.GetConnection(applicationId, connectionName);
            return ConvertConnection(connectionData);
        }
    }

    /// <summary>
    /// Storage-side form of a connection, in which the password is held only in encrypted form.
    /// </summary>
    public class ConnectionData
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string ConnectionString { get; set; }
        public string? UserName { get; set; }
        public string? EncryptedPassword { get; set; }
        public string? DatabaseId { get; set; }
        public string? DatabaseCreatedAt { get; set; }

        /// <summary>
        /// Used by the object initializer in ConvertConnection.
        /// </summary>
        public ConnectionData() {}

        /// <summary>
        /// Sets the five core fields; DatabaseId and DatabaseCreatedAt stay null.
        /// </summary>
        public ConnectionData(string name, string type, string connectionString, string? userName, string? encryptedPassword)
        {
            this.Name = name;
            this.Type = type;
            this.ConnectionString = connectionString;
            this.UserName = userName;
            this.EncryptedPassword = encryptedPassword;
        }
    }
}
