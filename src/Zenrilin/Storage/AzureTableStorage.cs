/*
 * Stores an application's artifacts and account records in Azure Table Storage, and keeps large
 * JSON specifications as blobs in private blob storage. Most public methods turn their arguments
 * into a partition key and row key for one of the tables opened by the constructor. They then go
 * through a few private helpers: BuildEntity with CreateRecord, UpdateRecord or UpsertRecord for
 * writes, FetchEntity, FetchEntities or FetchEntitiesByRowKey for reads, and DeleteEntity and
 * ChangeEntityRowKey. Rows for queries, reports, forms, sheets and dashboards hold only metadata
 * and a GUID Id, and the specification sits in a blob at appId/folder/Id. Storage-level 404 and
 * 409 failures are rethrown as ItemNotFoundException and ItemAlreadyExistsException wherever the
 * helpers catch them.
 */
using Azure;
using Azure.Data.Tables;
using Zenrilin.Models;

// ReSharper disable ArrangeObjectCreationWhenTypeEvident
// ReSharper disable TooManyArguments

namespace Zenrilin.Storage;

    public partial class AzureTableStorage : IArtifactStorage
    {
        /// <summary>
        /// Content type sent with every specification and sheet-views upload, because all of those
        /// payloads are JSON text.
        /// </summary>
        private const string JsonContentType = "application/json";

        /// <summary>
        /// Connections table: the partition key is the application id and the row key is the
        /// connection name, so names are unique only within one application.
        /// </summary>
        private readonly TableClient connectionsTableClient;

        /// <summary>
        /// Queries table, keyed by application id and query name; each row's Id column points at
        /// the blob that holds the query specification.
        /// </summary>
        private readonly TableClient queriesTableClient;

        /// <summary>
        /// Sheets table, keyed by application id and sheet name; the Id column names the
        /// specification blob and also serves as the sheetId in sheet-views blob paths.
        /// </summary>
        private readonly TableClient sheetsTableClient;

        /// <summary>
        /// Reports table, keyed by application id and report name, with Type, Query and the blob Id
        /// as columns.
        /// </summary>
        private readonly TableClient reportsTableClient;

        /// <summary>
        /// Forms table, keyed by application id and form name, with Query and the blob Id as
        /// columns.
        /// </summary>
        private readonly TableClient formsTableClient;

        /// <summary>
        /// Authorizations table: the partition key is a normalized email or domain and the row key
        /// is the application id, so one row grants one user or domain access to one app.
        /// </summary>
        private readonly TableClient authorizationsTableClient;

        /// <summary>
        /// Hosts table: one row per host, with the host id as partition key and the fixed row key
        /// Host_RowKey.
        /// </summary>
        private readonly TableClient hostsTableClient;
        /// <summary>
        /// Host-to-app links: partition key host id, row key app id, and no other columns.
        /// </summary>
        private readonly TableClient hostAppsTableClient;
        /// <summary>
        /// Host owners: partition key host id, row key owner. Lookups by owner must scan row keys
        /// across all partitions.
        /// </summary>
        private readonly TableClient hostOwnersTableClient;
        /// <summary>
        /// Databases table: partition key is the creator (CreatedBy), row key is the database id.
        /// </summary>
        private readonly TableClient databasesTableClient;
        /// <summary>
        /// Application properties: partition key application id, row key property name, with a
        /// single Value column.
        /// </summary>
        private readonly TableClient appPropertiesTableClient;
        /// <summary>
        /// Organizations: one row per org, keyed by org id with the fixed row key Org_RowKey.
        /// </summary>
        private readonly TableClient orgTableClient;
        /// <summary>
        /// Org membership: partition key is the member email as passed in (not normalized), row key
        /// is the org id, with a Role column.
        /// </summary>
        private readonly TableClient orgMembersTableClient;
        /// <summary>
        /// Subscriptions: partition key org id, row key subscription id.
        /// </summary>
        private readonly TableClient subscriptionsTableClient;
        /// <summary>
        /// Payments: partition key org id, row key transaction id.
        /// </summary>
        private readonly TableClient paymentsTableClient;
        /// <summary>
        /// Org-to-host links: partition key host id, row key org id.
        /// </summary>
        private readonly TableClient orgHostsTableClient;
        /// <summary>
        /// User profiles: partition key is the normalized email, row key is always
        /// UserProfileRowKey.
        /// </summary>
        private readonly TableClient userProfilesTableClient;
        /// <summary>
        /// Dashboards table, keyed by application id and dashboard name, with Id and Description
        /// columns.
        /// </summary>
        private readonly TableClient dashboardsTableClient;

        /// <summary>
        /// The folder constants do two jobs: the constructor uses them as table names, and
        /// GetBlobPath uses them as the middle segment of blob paths. Changing one moves both the
        /// table and the blobs.
        /// </summary>
        private const string DashboardsFolder = "dashboards";

        /// <summary>
        /// Ceiling checked by CanCreateDatabase: once the databases table holds this many rows,
        /// across all creators, no more databases may be created.
        /// </summary>
        private const int MaxDatabases = 950;

        private const string FormsFolder = "forms";

        private const string QueriesFolder = "queries";

        private const string ReportsFolder = "reports";

        private const string SheetsFolder = "sheets";

        /// <summary>
        /// Blob folder for per-user sheet views. Unlike the other folders it is never used as a
        /// table name.
        /// </summary>
        private const string SheetViewsFolder = "sheetviews";

        /// <summary>
        /// Upserts, so the first call creates the property row and later calls overwrite Value.
        /// Merge mode leaves any other columns on an existing row in place.
        /// </summary>
        public async Task SetAppProperty(string applicationId, string propertyName, string propertyValue)
        {
            await this.UpsertRecord(this.appPropertiesTableClient, applicationId, propertyName, propertyColumns, propertyValue);
        }

        public async Task<string> GetAppProperty(string applicationId, string propertyName)
        {
            try
            {
                // FetchEntity turns a 404 into ItemNotFoundException, which the catch below maps
                // to a null result, so callers never see an exception for a missing property.
                var record = await this.FetchEntity(this.appPropertiesTableClient, applicationId, propertyName);
                return record.GetString("Value");
            }
            catch (ItemNotFoundException)
            {
                return null;
            }
        }

        public async Task DeleteAppProperty(string applicationId, string propertyName)
        {
            await this.DeleteEntity(this.appPropertiesTableClient, applicationId, propertyName);
        }

        /// <summary>
        /// Clears every property of one application by listing the row keys in its partition and
        /// deleting them one by one. The operation is not atomic: a failure part-way through leaves
        /// the remaining properties in place.
        /// </summary>
        public async Task DeleteAppProperties(string applicationId)
        {
            // Only RowKey is selected because the property name is all the delete needs.
            foreach (var item in await this.FetchEntities(this.appPropertiesTableClient, applicationId, propertyMetadataColumns))
            {
                await this.DeleteAppProperty(applicationId, item.RowKey);
            }
        }

        /// <summary>
        /// The authorization row is keyed by NormalizeEmail(EmailOrDomain) and AppId. The eight
        /// values after authorizationColumns must stay in that array's order, because BuildEntity
        /// pairs them by index. A second grant for the same user and app throws
        /// ItemAlreadyExistsException.
        /// </summary>
        public async Task CreateAuthorization(AuthorizationEntity authorization)
        {
            await this.CreateRecord(
                this.authorizationsTableClient,
                NormalizeEmail(authorization.EmailOrDomain),
                authorization.AppId,
                authorizationColumns,
                authorization.AppName,
                authorization.Description,
                authorization.Icon,
                authorization.Color,
                authorization.UserName,
                authorization.UserId,
                authorization.UserRoles,
                authorization.HostId
                );
        }

        /// <summary>
        /// Copies a user's display name and id onto every authorization row in that user's
        /// partition, so the app list and the user list show current details.
        /// </summary>
        public async Task UpdateUserInfo(string userEmail, string userName, string userId)
        {
            var authorizedApps = await this.GetAuthorizedApps(userEmail);
            foreach (var authorization in authorizedApps)
            {
                // Merge update of just UserName and UserId, so app metadata and roles on the row
                // stay as they are.
                await this.UpdateRecord(
                    this.authorizationsTableClient,
                    NormalizeEmail(userEmail),
                    authorization.AppId,
                    userInfoColumns,
                    userName,
                    userId);
            }
        }

        /// <summary>
        /// Pushes changed app metadata onto every authorization row that references the app,
        /// because each row keeps its own copy of name, description, icon and color.
        /// </summary>
        public async Task UpdateAppInfo(
            string appId,
            string name,
            string desc,
            string icon,
            string color)
        {
            var authorizations = await this.GetAuthorizedUsers(appId);
            foreach (var authorization in authorizations)
            {
                // EmailOrDomain here comes straight from the stored partition key, which was
                // normalized on write, so it is used without calling NormalizeEmail again.
                await this.UpdateRecord(
                    this.authorizationsTableClient,
                    authorization.EmailOrDomain,
                    appId,
                    applicationInfoColumns,
                    name,
                    desc,
                    icon,
                    color);
            }
        }

        /// <summary>
        /// Replaces only the UserRoles column of one authorization. UpdateRecord does not catch
        /// errors, so a missing row surfaces as the storage client's own exception.
        /// </summary>
        public async Task UpdateUserRoles(string emailOrDomain, string applicationId, string roles)
        {
            await this.UpdateRecord(
                this.authorizationsTableClient,
                NormalizeEmail(emailOrDomain),
                applicationId,
                userRoleColumns,
                roles);
        }

        // This function should not be here. Need to refactor authorization handling:
        // Currently deleting an app will delete the authorization of each user, but will not delete the artifacts.
        // Deleting an app should delete everything, but not delete the app itself (app metadata is stored in another db).
        // What API tells the user of the app to delete the app? Artifact controller or something else?
        public async Task DeleteApp(string applicationId)
        {
            // Removes every user's authorization for the app, one delete per user.
            // DeleteAuthorization normalizes the stored key again, which leaves an already
            // lower-case, trimmed value unchanged.
            var users = await this.GetAuthorizedUsers(applicationId);
            foreach (var authorization in users)
            {
                await this.DeleteAuthorization(applicationId, authorization.EmailOrDomain);
            }
        }

        /// <summary>
        /// Lists the apps a user or domain can open by reading the single partition for the
        /// normalized email. Each row becomes an AuthorizationEntity whose AppId is the row key.
        /// </summary>
        public async Task<IEnumerable<AuthorizationEntity>> GetAuthorizedApps(string userEmail)
        {
            // authorizedAppsMetadataColumns selects RowKey together with every column mapped
            // below, so the projection reads only values the query asked for.
            return (await this.FetchEntities(this.authorizationsTableClient, NormalizeEmail(userEmail), authorizedAppsMetadataColumns))
                .Select(c => new AuthorizationEntity
                {
                    AppId = c.RowKey,
                    AppName = c.GetString(AppNameField),
                    Description = c.GetString(DescriptionField),
                    Icon = c.GetString(IconField),
                    Color = c.GetString(ColorField),
                    UserName = c.GetString(UserNameField),
                    UserId = c.GetString(UserIdField),
                    UserRoles = c.GetString(UserRolesField),
                    HostId = c.GetString(HostIdField)
                });

        }

        /// <summary>
        /// Finds every grant for one app by row key across all partitions, because app id is the
        /// row key rather than the partition key.
        /// </summary>
        public async Task<IEnumerable<AuthorizationEntity>> GetAuthorizedUsers(string applicationId)
        {
            // Only PartitionKey and the three user columns are selected, so the app fields of
            // these entities stay unset.
            return (await this.FetchEntitiesByRowKey(this.authorizationsTableClient, applicationId, authorizedUsersMetadataColumns))
                .Select(c => new AuthorizationEntity
                {
                    EmailOrDomain = c.PartitionKey,
                    UserName = c.GetString(UserNameField),
                    UserId = c.GetString(UserIdField),
                    UserRoles = c.GetString(UserRolesField),
                });
        }

        /// <summary>
        /// Throws ItemNotFoundException, via FetchEntity, when the user or domain has no grant for
        /// the app. The email is normalized first so that different casing still matches the stored
        /// key.
        /// </summary>
        public async Task<AuthorizationEntity> GetAuthorization(string applicationId, string emailOrDomain)
        {
            var record = await this.FetchEntity(this.authorizationsTableClient, NormalizeEmail(emailOrDomain), applicationId);

            return new AuthorizationEntity
            {
                AppId = applicationId,
                AppName = record.GetString(AppNameField),
                Description = record.GetString(DescriptionField),
                Icon = record.GetString(IconField),
                Color = record.GetString(ColorField),
                EmailOrDomain = record.PartitionKey,
                UserName = record.GetString(UserNameField),
                UserId = record.GetString(UserIdField),
                UserRoles = record.GetString(UserRolesField),
            };
        }

        public async Task DeleteAuthorization(string applicationId, string emailOrDomain)
        {
            await this.DeleteEntity(this.authorizationsTableClient, NormalizeEmail(emailOrDomain), applicationId);
        }

        /*
         *
         * Data sources
         *
         */

        public async Task CreateConnection(string applicationId, ConnectionEntity connection)
        {
            // Stores the connection under application id and connection name. The four values line
            // up with connectionColumns: Type, Specification, DatabaseId, DatabaseCreatedAt.
            await this.CreateRecord(
                this.connectionsTableClient,
                applicationId,
                connection.Name,
                connectionColumns,
                connection.Type,
                connection.Specification,
                connection.DatabaseId,
                connection.DatabaseCreatedAt
            );
        }

        /// <summary>
        /// Writes all four connection columns with merge semantics and no ETag check, so any null
        /// or empty value passed in replaces what was stored.
        /// </summary>
        public async Task UpdateConnection(string applicationId, ConnectionEntity connection)
        {
            await this.UpdateRecord(
                this.connectionsTableClient,
                applicationId,
                connection.Name,
                connectionColumns,
                connection.Type,
                connection.Specification,
                connection.DatabaseId,
                connection.DatabaseCreatedAt
            );
        }

        /// <summary>
        /// Lists connections without Specification, since connectionMetadataColumns leaves it out;
        /// callers that need the specification must use GetConnection.
        /// </summary>
        public async Task<IEnumerable<ConnectionEntity>> GetConnections(string applicationId)
        {
            return (await this.FetchEntities(this.connectionsTableClient, applicationId, connectionMetadataColumns))
                .Select(c => new ConnectionEntity
                {
                    Name = c.RowKey,
                    Type = c.GetString("Type"),
                    DatabaseCreatedAt = c.GetString("DatabaseCreatedAt"),
                    DatabaseId = c.GetString("DatabaseId"),
                });
        }

        /// <summary>
        /// Reads one full connection, Specification included, by application id and name.
        /// </summary>
        public async Task<ConnectionEntity> GetConnection(string applicationId, string connectionName)
        {
            try
            {
                var record = await this.FetchEntity(this.connectionsTableClient, applicationId, connectionName);

                return new ConnectionEntity
                {
                    Name = record.RowKey,
                    Type = record.GetString("Type"),
                    DatabaseId = record.GetString("DatabaseId"),
                    DatabaseCreatedAt = record.GetString("DatabaseCreatedAt"),
                    Specification = record.GetString("Specification"),
                };
            }
            catch (ItemNotFoundException)
            {
                // Rethrows with a message that names the connection; the exception type stays the
                // same, so callers that catch ItemNotFoundException still match.
                throw new ItemNotFoundException($"Connection \"{connectionName}\" could not be found.");
            }
        }

        /// <summary>
        /// Renaming moves the whole row to a new row key inside the same application partition; see
        /// ChangeEntityRowKey for the add-then-delete order.
        /// </summary>
        public async Task RenameConnection(string applicationId, string oldConnectionName, string newConnectionName)
        {
            await this.ChangeEntityRowKey(this.connectionsTableClient, applicationId, oldConnectionName, newConnectionName);
        }

        public async Task DeleteConnection(string applicationId, string connectionName)
        {
            await this.DeleteEntity(this.connectionsTableClient, applicationId, connectionName);
        }

        /// <summary>
        /// Detaches a connection from its database by blanking DatabaseId and DatabaseCreatedAt.
        /// The full connection is read first so that Type and Specification are written back
        /// unchanged.
        /// </summary>
        public async Task ClearDatabaseOwnership(string applicationId, string connectionName)
        {
            var connection = await this.GetConnection(applicationId, connectionName);
            // Empty strings rather than nulls are stored, so readers get "" for a cleared
            // connection.
            connection.DatabaseId = string.Empty;
            connection.DatabaseCreatedAt = string.Empty;
            await this.UpdateConnection(applicationId, connection);
        }

        /// <summary>
        /// Opens one TableClient per table, all sharing the same endpoint and shared-key
        /// credential. The static accountName and tableUri are already set by the time this runs,
        /// because static initializers finish before any instance constructor.
        /// </summary>
        public AzureTableStorage()
        {
            /* As of May 2025, SAS authentication - which is the only well-supported option
             * supported by the Azure Tables API - is not suppored by the Azure Storage
             * Emulator. You *must* use an account key to access Azure Tables from the
             * (local) emulator.
             */
            var accountKey = ApplicationSettings.AzurePrivateStorageAccountKey;

            // Shared-key credential built from the account name and key; every client below reuses
            // this one instance.
            var credential = new TableSharedKeyCredential(accountName, accountKey);

            // The table name is written inline here, while queries, sheets, reports, forms and
            // dashboards reuse their folder constants as table names.
            this.connectionsTableClient = new TableClient(tableUri, "connections", credential);

            this.queriesTableClient = new TableClient(tableUri, QueriesFolder, credential);

            this.sheetsTableClient = new TableClient(tableUri, SheetsFolder, credential);

            this.reportsTableClient = new TableClient(tableUri, ReportsFolder, credential);

            this.formsTableClient = new TableClient(tableUri, FormsFolder, credential);

            this.authorizationsTableClient = new TableClient(tableUri, "authorizations", credential);

            this.hostsTableClient = new TableClient(tableUri, "hosts", credential);
            this.hostAppsTableClient = new TableClient(tableUri, "hostapps", credential);
            this.hostOwnersTableClient = new TableClient(tableUri, "hostowners", credential);
            this.databasesTableClient = new TableClient(tableUri, "databases", credential);
            this.appPropertiesTableClient = new TableClient(tableUri, "appproperties", credential);
            this.orgTableClient = new TableClient(tableUri, "org", credential);
            this.orgMembersTableClient = new TableClient(tableUri, "orgmembers", credential);
            this.orgHostsTableClient = new TableClient(tableUri, "orghosts", credential);
            this.subscriptionsTableClient = new TableClient(tableUri, "subscriptions", credential);
            this.paymentsTableClient = new TableClient(tableUri, "payments", credential);
            this.userProfilesTableClient = new TableClient(tableUri, "userprofiles", credential);

            this.dashboardsTableClient = new TableClient(tableUri, DashboardsFolder, credential);
        }

        /// <summary>
        /// Column list for app-property writes; SetAppProperty supplies exactly one value to match
        /// it.
        /// </summary>
        private static readonly string[] propertyColumns = new[]
            {
                "Value",
            };


        /// <summary>
        /// Read projection for DeleteAppProperties, which needs nothing but the row key.
        /// </summary>
        private static readonly string[] propertyMetadataColumns = new []
            {
                "RowKey",
            };

        /// <summary>
        /// The column names are taken from AuthorizationEntity property names with nameof, so
        /// renaming a property changes the stored column name and hides data already written under
        /// the old name.
        /// </summary>
        private static readonly string AppNameField = nameof(AuthorizationEntity.AppName);

        private static readonly string DescriptionField = nameof(AuthorizationEntity.Description);

        private static readonly string IconField = nameof(AuthorizationEntity.Icon);

        private static readonly string ColorField = nameof(AuthorizationEntity.Color);

        private static readonly string UserNameField = nameof(AuthorizationEntity.UserName);

        private static readonly string UserIdField = nameof(AuthorizationEntity.UserId);

        private static readonly string UserRolesField = nameof(AuthorizationEntity.UserRoles);

        private static readonly string HostIdField = nameof(AuthorizationEntity.HostId);

        /// <summary>
        /// Column order for CreateAuthorization. BuildEntity pairs names and values by position, so
        /// any reordering here must be matched in the argument list. These arrays must stay
        /// textually after the *Field fields, because static initializers run top to bottom and an
        /// earlier array would capture nulls.
        /// </summary>
        private static readonly string[] authorizationColumns = new[]
            {
                AppNameField,
                DescriptionField,
                IconField,
                ColorField,
                UserNameField,
                UserIdField,
                UserRolesField,
                HostIdField,
            };

        /// <summary>
        /// Columns touched by UpdateUserInfo; merge mode leaves the rest of each authorization row
        /// unchanged.
        /// </summary>
        private static readonly string[] userInfoColumns = new[]
            {
                UserNameField,
                UserIdField,
            };

        /// <summary>
        /// Columns touched by UpdateAppInfo, in the order name, description, icon, color.
        /// </summary>
        private static readonly string[] applicationInfoColumns = new[]
            {
                AppNameField,
                DescriptionField,
                IconField,
                ColorField,
            };

        private static readonly string[] userRoleColumns = new[]
            {
                UserRolesField,
            };

        /// <summary>
        /// Projection for GetAuthorizedApps: the row key (the app id) plus every stored
        /// authorization column.
        /// </summary>
        private static readonly string[] authorizedAppsMetadataColumns = new[]
            {
                "RowKey",
                AppNameField,
                DescriptionField,
                IconField,
                ColorField,
                UserNameField,
                UserIdField,
                UserRolesField,
                HostIdField,
            };

        /// <summary>
        /// Projection for GetAuthorizedUsers; PartitionKey is listed because the user's email or
        /// domain is taken from it.
        /// </summary>
        private static readonly string[] authorizedUsersMetadataColumns = new[]
            {
                "PartitionKey",
                UserNameField,
                UserIdField,
                UserRolesField,
            };

        /// <summary>
        /// Write order for connections: Type, Specification, DatabaseId, DatabaseCreatedAt,
        /// matching the argument order in CreateConnection and UpdateConnection.
        /// </summary>
        private static readonly string[] connectionColumns = new[]
            {
                nameof(ConnectionEntity.Type),
                nameof(ConnectionEntity.Specification),
                nameof(ConnectionEntity.DatabaseId),
                nameof(ConnectionEntity.DatabaseCreatedAt)
            };

        /// <summary>
        /// List projection for GetConnections; it omits Specification so that listings do not pull
        /// the specification text.
        /// </summary>
        private static readonly string[] connectionMetadataColumns = new string[] {
            "RowKey",
            nameof(ConnectionEntity.Type),
            nameof(ConnectionEntity.DatabaseCreatedAt),
            nameof(ConnectionEntity.DatabaseId),
        };

        /// <summary>
        /// Read once when the type is initialized. A missing setting therefore fails at first use
        /// of AzureTableStorage rather than per call.
        /// </summary>
        private static readonly string accountName = ApplicationSettings.AzurePrivateStorageAccountName;
        /// <summary>
        /// The Uri constructor rejects a malformed or null URL, so a bad setting surfaces as a
        /// type-initialization failure.
        /// </summary>
        private static readonly Uri tableUri = new Uri(ApplicationSettings.AzurePrivateTableStorageUrl);

        /// <summary>
        /// Write order for dashboards: the blob GUID under Id, then Description.
        /// </summary>
        private static readonly string[] dashboardColumns = new[]
        {
            "Id",
            "Description"
        };

        /// <summary>
        /// List projection for GetDashboards. Id is not selected, so listed dashboards carry only a
        /// name and a description.
        /// </summary>
        private static readonly string[] dashboardMetadataColumns = new string[] {
            "RowKey",
            "Description"
        };

        /// <summary>
        /// Write order for CreateDatabase: CreatedAt, ExternalId, AppId.
        /// </summary>
        private static readonly string[] databasesColumns = new[]
        {
            "CreatedAt",
            "ExternalId",
            "AppId"
        };

        /// <summary>
        /// Read projection for the database lookups; both key columns are listed because
        /// ConvertToDatabaseEntity reads CreatedBy from PartitionKey and Id from RowKey.
        /// </summary>
        private static readonly string[] databasesMetadataColumns = new string[] {
            "PartitionKey",
            "RowKey",
            "CreatedAt",
            "ExternalId",
            "AppId"
        };

        /// <summary>
        /// Builds a TableEntity by pairing fieldNames[i] with fieldValues[i]. For names {"A","B"}
        /// and values ("x", 5), the entity gets A="x" and B=5. Values beyond the names are ignored,
        /// and fewer values than names throw IndexOutOfRangeException.
        /// </summary>
        private static TableEntity BuildEntity(string partitionKey, string rowKey, string[] fieldNames, params object[] fieldValues)
        {
            var record = new TableEntity(partitionKey, rowKey);
            for (var i = 0; i < fieldNames.Length; i++)
            {
                // TryAdd keeps the first value if a name repeats, so a duplicated column name
                // silently drops the later value.
                record.TryAdd(fieldNames[i], fieldValues[i]);
            }
            return record;
        }

        /// <summary>
        /// Inserts a new row and refuses to overwrite one. A 409 from the service (the key already
        /// exists) becomes ItemAlreadyExistsException; any other failure passes through unchanged.
        /// </summary>
        private async Task<Response> CreateRecord(TableClient tableClient, string partitionKey, string rowKey, string[] fieldNames, params object[] fieldValues)
        {
            try
            {
                var record = BuildEntity(partitionKey, rowKey, fieldNames, fieldValues);
                return await tableClient.AddEntityAsync(record);
            }
            catch (RequestFailedException exception) when (exception.Status == 409)
            {
                throw new ItemAlreadyExistsException();
            }
        }

        /// <summary>
        /// Insert-or-replace in the library's default merge mode: the listed columns are written,
        /// and any other columns already on the row survive.
        /// </summary>
        private async Task<Response> UpsertRecord(TableClient tableClient, string partitionKey, string rowKey, string[] fieldNames, params object[] fieldValues)
        {
                var record = BuildEntity(partitionKey, rowKey, fieldNames, fieldValues);
                return await tableClient.UpsertEntityAsync(record);

        }

        /// <summary>
        /// Updates an existing row in merge mode with ETag.All, which skips the
        /// optimistic-concurrency check, so the last writer wins. Only the named columns change,
        /// which is why the single-column updates elsewhere pass one-element arrays.
        /// </summary>
        private async Task<Response> UpdateRecord(TableClient tableClient, string partitionKey, string rowKey, string[] fieldNames, params object[] fieldValues)
        {
            var record = BuildEntity(partitionKey, rowKey, fieldNames, fieldValues);
            return await tableClient.UpdateEntityAsync(record, ETag.All);
        }

        /// <summary>
        /// Reads every entity in one partition, walking all result pages into a list, so large
        /// partitions are loaded fully into memory.
        /// </summary>
        private async Task<IReadOnlyList<TableEntity>> FetchEntities(TableClient tableClient, string partitionKey, string[] columns)
        {
            // Doubles single quotes to escape them for the OData filter: a key of o'neil becomes
            // PartitionKey eq 'o''neil'. A null key interpolates as empty, giving PartitionKey eq
            // ''.
            var query = $"PartitionKey eq '{partitionKey?.Replace("'", "''")}'";
            var queryResults = tableClient.QueryAsync<TableEntity>(query, select: columns);
            var entities = new List<TableEntity>();
            // Pages are drained completely, so the returned list reflects the whole query, not
            // just the first page the service returned.
            await foreach (var page in queryResults.AsPages())
            {
                entities.AddRange(page.Values);
            }
            return entities;
        }

        /// <summary>
        /// Same as FetchEntities but filters on RowKey. With no partition key in the filter, the
        /// service has to look across every partition of the table.
        /// </summary>
        private async Task<IReadOnlyList<TableEntity>> FetchEntitiesByRowKey(TableClient tableClient, string rowKey, string[] columns)
        {
            // Quotes are escaped the same way as in FetchEntities, so values from callers cannot
            // break out of the string literal.
            var query = $"RowKey eq '{rowKey?.Replace("'", "''")}'";
            var queryResults = tableClient.QueryAsync<TableEntity>(query, select: columns);
            var entities = new List<TableEntity>();
            await foreach (var page in queryResults.AsPages())
            {
                entities.AddRange(page.Values);
            }
            return entities;
        }

        /// <summary>
        /// Point read by both keys. Only a 404 is translated, into ItemNotFoundException; callers
        /// such as GetAppProperty and IsHostOwner rely on that to detect absence.
        /// </summary>
        private async Task<TableEntity> FetchEntity(TableClient tableClient, string partitionKey, string rowKey)
        {
            try
            {
                var result = await tableClient.GetEntityAsync<TableEntity>(partitionKey, rowKey);
                return result.Value;
            }
            catch (RequestFailedException exception) when (exception.Status == 404)
            {
                // The message is left empty here; the Get*Entity wrappers catch this and rethrow
                // with the artifact name.
                throw new ItemNotFoundException();
            }
        }

        /// <summary>
        /// Deletes by key with the library's default ETag argument. Errors from the service are not
        /// translated here.
        /// </summary>
        private async Task DeleteEntity(TableClient tableClient, string partitionKey, string rowKey)
        {
            await tableClient.DeleteEntityAsync(partitionKey, rowKey);
        }

        /// <summary>
        /// Renames by copying: the row is read, re-added under the new row key, and only then is
        /// the old row deleted. A 409 on the add means the new name is taken; the old row has not
        /// been touched at that point.
        /// </summary>
        private async Task ChangeEntityRowKey(TableClient tableClient, string partitionKey, string oldRowKey, string newRowKey)
        {
            try
            {
                var entity = await this.FetchEntity(tableClient, partitionKey, oldRowKey);
                // Only the row key changes; the partition and every column, including a blob Id,
                // travel with the copy. Because blob paths use the Id rather than the name,
                // renames never move blobs.
                entity.RowKey = newRowKey;
                // AddEntityAsync inserts without using the fetched ETag, so the copy is a fresh
                // insert and collides with any existing row of the new name.
                await tableClient.AddEntityAsync(entity);
                // If this delete fails after the add succeeded, both the old and the new row
                // exist.
                await this.DeleteEntity(tableClient, partitionKey, oldRowKey);
            }
            catch (RequestFailedException exception) when (exception.Status == 409)
            {
                throw new ItemAlreadyExistsException();
            }
        }

        /// <summary>
        /// Builds appId/itemType/itemName; for example ("app1", "forms", a GUID) gives app1/forms/
        /// followed by the GUID. Artifact callers pass the row's Id, not the display name.
        /// </summary>
        private string GetBlobPath(string applicationId, string itemType, string itemName)
        {
            return $"{applicationId}/{itemType}/{itemName}";
        }

        /// <summary>
        /// Per-user sheet-views blob: ("app1", "s1", "u1") gives app1/sheetviews/s1/u1.json.
        /// sheetId is expected to be the sheet's Id rather than its name.
        /// </summary>
        private string GetSheetViewsBlobPath(string applicationId, string sheetId, string userId)
        {
            return $"{applicationId}/{SheetViewsFolder}/{sheetId}/{userId}.json";
        }

        private static string NormalizeEmail(string email)
        {
            if (email == null) return null;
            return email.Trim().ToLowerInvariant();
        }
 /// <summary>
 /// Uploads the specification blob under a fresh GUID first, then inserts the row that points at
 /// it. If the name already exists, CreateRecord throws ItemAlreadyExistsException after the blob
 /// upload.
 /// </summary>
 public async Task CreateDashboard(string applicationId, DashboardEntity dashboard)
        {
            // A new GUID, rather than the dashboard name, names the blob, so a later rename needs
            // no blob move.
            var guid = Guid.NewGuid().ToString();
            var blobPath = this.GetBlobPath(applicationId, DashboardsFolder, guid);
            await AzureBlobStorage.GetPrivateStorage().UploadSpec(blobPath, new BinaryData(dashboard.Specification), JsonContentType);

            // Values follow dashboardColumns: the GUID goes into Id, then Description.
            await this.CreateRecord(
                this.dashboardsTableClient,
                applicationId,
                dashboard.Name,
                dashboardColumns,
                guid,
                dashboard.Description
                );
        }

        /// <summary>
        /// Keeps the existing blob Id when it parses as a GUID and overwrites that blob. Otherwise
        /// (a missing or malformed Id) it writes a new GUID blob and stores the new Id in the row.
        /// </summary>
        public async Task UpdateDashboard(string applicationId, DashboardEntity dashboard)
        {
            var dashboardEntity = await this.GetDashboardEntity(applicationId, dashboard.Name);
            // A missing Id makes TryParse fail, which is how rows without a blob reference get one
            // assigned.
            if (!Guid.TryParse(dashboardEntity.Id, out var guid))
            {
                guid = Guid.NewGuid();
            }

            var dashboardId = guid.ToString();
            var blobPath = this.GetBlobPath(applicationId, DashboardsFolder, dashboardId);
            await AzureBlobStorage.GetPrivateStorage().UploadSpec(blobPath, new BinaryData(dashboard.Specification), JsonContentType);

            // Id and Description are both written, so Description changes even when only the
            // specification was meant to change.
            await this.UpdateRecord(
                this.dashboardsTableClient,
                applicationId,
                dashboard.Name,
                dashboardColumns,
                dashboardId,
                dashboard.Description
                );
        }

        /// <summary>
        /// Only names and descriptions are returned; Specification and Id stay unset, so listing
        /// does not touch blob storage.
        /// </summary>
        public async Task<IEnumerable<DashboardEntity>> GetDashboards(string applicationId)
        {
            return (await this.FetchEntities(this.dashboardsTableClient, applicationId, dashboardMetadataColumns))
                .Select(c => new DashboardEntity()
                {
                    Name = c.RowKey,
                    Description = c.GetString("Description"),
                });
        }

        /// <summary>
        /// Reads the dashboard row without its blob. Callers use the Id to find the specification.
        /// </summary>
        private async Task<DashboardEntity> GetDashboardEntity(string applicationId, string dashboardName)
        {
            try
            {
                var record = await this.FetchEntity(this.dashboardsTableClient, applicationId, dashboardName);

                return new DashboardEntity
                {
                    Name = record.RowKey,
                    Id = record.GetString("Id"),
                    Description = record.GetString("Description"),
                };
            }
            catch (ItemNotFoundException)
            {
                throw new ItemNotFoundException($"Dashboard \"{dashboardName}\" could not be found.");
            }
        }

        /// <summary>
        /// Two reads in sequence: the row gives the blob Id, then the blob content is decoded with
        /// BinaryData.ToString, which reads it as UTF-8 text.
        /// </summary>
        public async Task<DashboardEntity> GetDashboard(string applicationId, string dashboardName)
        {
            var dashboardEntity = await this.GetDashboardEntity(applicationId, dashboardName);
            var blobPath = this.GetBlobPath(applicationId, DashboardsFolder, dashboardEntity.Id);
            var blob = await AzureBlobStorage.GetPrivateStorage().DownloadSpec(blobPath);
            dashboardEntity.Specification = blob.Content.ToString();
            return dashboardEntity;
        }

        /// <summary>
        /// Renames only the table row; the blob keyed by Id stays where it is.
        /// </summary>
        public async Task RenameDashboard(string applicationId, string oldDashboardName, string newDashboardName)
        {
            await this.ChangeEntityRowKey(this.dashboardsTableClient, applicationId, oldDashboardName, newDashboardName);
        }

        /// <summary>
        /// Merge update of the Description column alone. DescriptionField resolves to
        /// "Description", the same name dashboardColumns uses.
        /// </summary>
        public async Task UpdateDashboardSettings(string applicationId, string dashboardName, DashboardSettings settings)
        {
            await this.UpdateRecord(this.dashboardsTableClient, applicationId, dashboardName, [DescriptionField], settings.Description);
        }

        /// <summary>
        /// Deletes the blob before the row, so a failure between the two steps leaves a row whose
        /// blob is gone.
        /// </summary>
        public async Task DeleteDashboard(string applicationId, string dashboardName)
        {
            var dashboardEntity = await this.GetDashboardEntity(applicationId, dashboardName);
            var blobPath = this.GetBlobPath(applicationId, DashboardsFolder, dashboardEntity.Id);
            await AzureBlobStorage.GetPrivateStorage().DeleteSpec(blobPath);
            await this.DeleteEntity(this.dashboardsTableClient, applicationId, dashboardName);
        }

        /// <summary>
        /// Counts rows in the databases table across all creators, stopping as soon as the count
        /// reaches MaxDatabases. With 949 rows the loop ends and the method returns true; the 950th
        /// row raises count to 950 and returns false.
        /// </summary>
        public async Task<bool> CanCreateDatabase()
        {
            // Only PartitionKey is selected because the rows are just counted, which keeps each
            // page small.
            var columns = new[] { "PartitionKey" };

            var count = 0;
            // With no filter, this query walks the whole table page by page until the early return
            // fires.
            await foreach (var d in this.databasesTableClient.QueryAsync<TableEntity>(select: columns))
            {
                count++;
                // We count until we exit max, as we don't want  to query all databases.
                if (count >= MaxDatabases)
                {
                    // Returning from inside await foreach disposes the enumerator, so no further
                    // pages are requested.
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Rejects a null database or a null Id before touching storage, since Id becomes the row
        /// key. CreatedBy becomes the partition key.
        /// </summary>
        public async Task CreateDatabase(DatabaseEntity database)
        {
            if (database?.Id == null)
            {
                throw new ArgumentNullException(nameof(database));
            }

            // Values follow databasesColumns: CreatedAt, ExternalId, AppId.
            await this.CreateRecord(
                this.databasesTableClient,
                database.CreatedBy,
                database.Id,
                databasesColumns,
                database.CreatedAt,
                database.ExternalId,
                database.AppId
                );
        }

        /// <summary>
        /// Maps a row to DatabaseEntity. A null record yields null, which is how
        /// GetDatabase(databaseId) reports "not found".
        /// </summary>
        private DatabaseEntity ConvertToDatabaseEntity(TableEntity record)
        {
            if (record == null)
            {
                return null;
            }

            return new DatabaseEntity
            {
                CreatedBy = record.PartitionKey,
                Id = record.RowKey,
                CreatedAt = record.GetString("CreatedAt"),
                ExternalId = record.GetString("ExternalId"),
                AppId = record.GetString("AppId"),
            };
        }

        /// <summary>
        /// Point read by creator and id. A missing row throws ItemNotFoundException instead of
        /// returning null.
        /// </summary>
        public async Task<DatabaseEntity> GetDatabase(string createdBy, string databaseId)
        {
            var record = await this.FetchEntity(this.databasesTableClient, createdBy, databaseId);
            return this.ConvertToDatabaseEntity(record);
        }

        /// <summary>
        /// Finds a database by id alone with a cross-partition row-key query, since the creator is
        /// unknown here.
        /// </summary>
        public async Task<DatabaseEntity> GetDatabase(string databaseId)
        {
            var entities = await this.FetchEntitiesByRowKey(this.databasesTableClient, databaseId, databasesMetadataColumns);

            // If several creators have used the same id, the first match returned by the service
            // wins; no match gives null.
            var record = entities.Count == 0
                ? null
                : entities[0];

            return this.ConvertToDatabaseEntity(record);
        }

        /// <summary>
        /// Lists the databases of one creator from that creator's partition.
        /// </summary>
        public async Task<IEnumerable<DatabaseEntity>> GetDatabases(string createdBy)
        {
            return (await this.FetchEntities(this.databasesTableClient, createdBy, databasesMetadataColumns))
                .Select(c => this.ConvertToDatabaseEntity(c));
        }

        /// <summary>
        /// Looks up the creator first, because the delete needs both keys. An unknown id is a
        /// silent no-op.
        /// </summary>
        public async Task DeleteDatabase(string databaseId)
        {
            var database = await this.GetDatabase(databaseId);
            if (database == null) return;

            await this.DeleteEntity(this.databasesTableClient, database.CreatedBy, database.Id);
        }

        /// <summary>
        /// Direct delete when the caller already knows both keys, which avoids the cross-partition
        /// lookup.
        /// </summary>
        public async Task DeleteDatabase(string createdBy, string databaseId)
        {
            await this.DeleteEntity(this.databasesTableClient, createdBy, databaseId);
        }

        /// <summary>
        /// Same two-step create as dashboards: a GUID-named blob for the specification, then a row
        /// holding Query and Id.
        /// </summary>
        public async Task CreateForm(string applicationId, FormEntity form)
        {
            var guid = Guid.NewGuid().ToString();
            var blobPath = GetBlobPath(applicationId, FormsFolder, guid);
            await AzureBlobStorage.GetPrivateStorage().UploadSpec(blobPath, new BinaryData(form.Specification), JsonContentType);

            await this.CreateRecord(
                this.formsTableClient,
                applicationId,
                form.Name,
                formColumns,
                form.Query,
                guid
                );
        }

        /// <summary>
        /// Reuses the stored blob Id when it is a valid GUID, otherwise assigns a new one, then
        /// overwrites the blob and merges Query and Id into the row.
        /// </summary>
        public async Task UpdateForm(string applicationId, FormEntity form)
        {
            var formEntity = await this.GetFormEntity(applicationId, form.Name);
            if (!Guid.TryParse(formEntity.Id, out var guid))
            {
                guid = Guid.NewGuid();
            }

            var formId = guid.ToString();
            var blobPath = this.GetBlobPath(applicationId, FormsFolder, formId);
            await AzureBlobStorage.GetPrivateStorage().UploadSpec(blobPath, new BinaryData(form.Specification), JsonContentType);

            await this.UpdateRecord(
                this.formsTableClient,
                applicationId,
                form.Name,
                formColumns,
                form.Query,
                formId
                );
        }

        /// <summary>
        /// formMetadataColumns does not list Id, so c.GetString("Id") yields null for every listed
        /// form.
        /// </summary>
        public async Task<IEnumerable<FormEntity>> GetForms(string applicationId)
        {
            return (await this.FetchEntities(this.formsTableClient, applicationId, formMetadataColumns))
                .Select(c => new FormEntity()
                {
                    Name = c.RowKey,
                    Id = c.GetString("Id"),
                    Query = c.GetString("Query")
                });
        }

        /// <summary>
        /// Reads one form row and rethrows not-found with the form's name in the message.
        /// </summary>
        private async Task<FormEntity> GetFormEntity(string applicationId, string formName)
        {
            try
            {
                var record = await this.FetchEntity(this.formsTableClient, applicationId, formName);

                return new FormEntity
                {
                    Name = record.RowKey,
                    Id = record.GetString("Id"),
                    Query = record.GetString("Query"),
                };
            }
            catch (ItemNotFoundException)
            {
                throw new ItemNotFoundException($"Form \"{formName}\" could not be found.");
            }
        }

        /// <summary>
        /// Reads the row for the blob Id, then downloads and decodes that blob as text into
        /// Specification.
        /// </summary>
        public async Task<FormEntity> GetForm(string applicationId, string formName)
        {
            var formEntity = await this.GetFormEntity(applicationId, formName);
            var blobPath = this.GetBlobPath(applicationId, FormsFolder, formEntity.Id);
            var blob = await AzureBlobStorage.GetPrivateStorage().DownloadSpec(blobPath);
            formEntity.Specification = blob.Content.ToString();
            return formEntity;
        }

        /// <summary>
        /// Moves the row to the new name; the specification blob is untouched because its path uses
        /// the Id.
        /// </summary>
        public async Task RenameForm(string applicationId, string oldFormName, string newFormName)
        {
            await this.ChangeEntityRowKey(this.formsTableClient, applicationId, oldFormName, newFormName);
        }

        /// <summary>
        /// Looks up the Id, deletes the blob, then removes the row.
        /// </summary>
        public async Task DeleteForm(string applicationId, string formName)
        {
            var formEntity = await this.GetFormEntity(applicationId, formName);
            var blobPath = this.GetBlobPath(applicationId, FormsFolder, formEntity.Id);
            await AzureBlobStorage.GetPrivateStorage().DeleteSpec(blobPath);
            await this.DeleteEntity(this.formsTableClient, applicationId, formName);
        }

        /// <summary>
        /// Write order for forms: Query, then the blob Id.
        /// </summary>
        private static readonly string[] formColumns = new[]
        {
            nameof(FormEntity.Query),
            "Id"
        };

        /// <summary>
        /// List projection for GetForms: the name and Query only.
        /// </summary>
        private static readonly string[] formMetadataColumns = new string[] {
            "RowKey",
            nameof(FormEntity.Query)
        };

        /* HostApp functions
         */
        public async Task CreateHostApp(HostAppEntity hostApp)
        {
            // The link row carries only its keys; hostAppsColumns is empty, so BuildEntity adds no
            // columns. A duplicate link throws ItemAlreadyExistsException.
            await CreateRecord(this.hostAppsTableClient, hostApp.HostId, hostApp.AppId, hostAppsColumns);
        }

        /// <summary>
        /// Succeeds only if the link exists; otherwise FetchEntity throws ItemNotFoundException.
        /// </summary>
        public async Task<HostAppEntity> GetHostApp(string hostId, string appId)
        {
            var record = await this.FetchEntity(this.hostAppsTableClient, hostId, appId);

            return new HostAppEntity
            {
                HostId = record.PartitionKey,
                AppId = record.RowKey
            };
        }

        public async Task DeleteHostApp(string hostId, string appId)
        {
            await this.DeleteEntity(this.hostAppsTableClient, hostId, appId);
        }

        // Columns
        private static readonly string[] hostAppsColumns = [];

        /* HostOwner functions
         */
        public async Task CreateHostOwner(HostOwnerEntity hostOwner)
        {
            // Ownership is stored as a key-only row; creating the same host and owner pair twice
            // throws ItemAlreadyExistsException.
            await CreateRecord(this.hostOwnersTableClient, hostOwner.HostId, hostOwner.Owner, hostOwnersColumns);
        }

        /// <summary>
        /// Turns the point read into a boolean: a row means owner, ItemNotFoundException means not
        /// an owner. Other storage errors still propagate.
        /// </summary>
        public async Task<bool> IsHostOwner(string hostId, string owner)
        {
            try
            {
                var _ = await this.FetchEntity(this.hostOwnersTableClient, hostId, owner);
                return true;
            }
            catch (ItemNotFoundException)
            {
                return false;
            }
        }

        public async Task DeleteHostOwner(string hostId, string owner)
        {
            await this.DeleteEntity(this.hostOwnersTableClient, hostId, owner);
        }

        /// <summary>
        /// Reverse lookup by owner: a row-key query across all host partitions, returning each host
        /// id taken from the partition key.
        /// </summary>
        public async Task<IEnumerable<string>> GetOwnedHosts(string owner)
        {
            return (await this.FetchEntitiesByRowKey(this.hostOwnersTableClient, owner, hostOwnersColumns))
                .Select(c => c.PartitionKey);
        }

        /// <summary>
        /// Forward lookup within one host's partition; the owners are the row keys.
        /// </summary>
        public async Task<IEnumerable<string>> GetHostOwners(string hostId)
        {
            return (await this.FetchEntities(this.hostOwnersTableClient, hostId, hostOwnersColumns))
                .Select(c => c.RowKey);
        }

        // Columns
        private static readonly string[] hostOwnersColumns = [];

        /* Host functions
         */
        public async Task CreateHost(HostEntity host)
        {
            // HostId becomes the partition key, so it is required before the insert.
            if (host?.HostId == null)
            {
                throw new ArgumentNullException(nameof(host));
            }
            // Values follow hostColumns: HashedKey, CreatedBy, SiteMessage, SiteMessageCategory,
            // MoreInfoUrl.
            await this.CreateRecord(this.hostsTableClient, host.HostId, Host_RowKey, hostColumns,
                host.HashedKey,
                host.CreatedBy,
                host.SiteMessage,
                host.SiteMessageCategory,
                host.MoreInfoUrl);
        }

        /// <summary>
        /// Writes all five host columns in merge mode, so nulls in the passed entity overwrite the
        /// stored values.
        /// </summary>
        public async Task UpdateHost(HostEntity host)
        {
            await this.UpdateRecord(this.hostsTableClient, host.HostId, Host_RowKey, hostColumns,
                host.HashedKey,
                host.CreatedBy,
                host.SiteMessage,
                host.SiteMessageCategory,
                host.MoreInfoUrl);
        }

        /// <summary>
        /// Finds hosts by the CreatedBy column, which is not a key, so the service scans the table.
        /// A quote in createdBy is rejected rather than escaped, and a null createdBy filters for
        /// an empty value.
        /// </summary>
        public async Task<List<HostEntity>> GetHostsCreatedBy(string createdBy)
        {
            if (createdBy != null && createdBy.Contains('\'')) throw new ArgumentException($"{nameof(createdBy)} cannot contain a quote character.", nameof(createdBy));

            var query = $"CreatedBy eq '{createdBy}'";
            // PartitionKey is prepended to the select list because ConvertToHostEntity reads
            // HostId from it.
            var queryResults = this.hostsTableClient.QueryAsync<TableEntity>(query, select: hostColumns.Prepend("PartitionKey"));

            var hosts = new List<HostEntity>();
            await foreach (var page in queryResults.AsPages())
            {
                hosts.AddRange(page.Values.Select(ConvertToHostEntity));
            }
            return hosts;
        }

        /// <summary>
        /// Maps one host row to HostEntity, taking HostId from the partition key and the rest from
        /// the hostColumns fields.
        /// </summary>
        private HostEntity ConvertToHostEntity(TableEntity record) => new HostEntity
        {
            HostId = record.PartitionKey,
            HashedKey = record.GetString("HashedKey"),
            CreatedBy = record.GetString("CreatedBy"),
            SiteMessage = record.GetString("SiteMessage"),
            SiteMessageCategory = record.GetString("SiteMessageCategory"),
            MoreInfoUrl = record.GetString("MoreInfoUrl"),
        };

        /// <summary>
        /// Reads the single row stored under Host_RowKey; a missing host throws
        /// ItemNotFoundException.
        /// </summary>
        public async Task<HostEntity> GetHost(string hostId)
        {
            var record = await this.FetchEntity(this.hostsTableClient, hostId, Host_RowKey);
            return ConvertToHostEntity(record);
        }

        public async Task DeleteHost(string hostId)
        {
            await this.DeleteEntity(this.hostsTableClient, hostId, Host_RowKey);
        }

        // Columns
        private static readonly string Host_RowKey = "1";

        /// <summary>
        /// Column order shared by CreateHost and UpdateHost; the two argument lists must keep this
        /// order.
        /// </summary>
        private static readonly string[] hostColumns = [nameof(HostEntity.HashedKey),
                                                            nameof(HostEntity.CreatedBy),
                                                            nameof(HostEntity.SiteMessage),
                                                            nameof(HostEntity.SiteMessageCategory),
                                                            nameof(HostEntity.MoreInfoUrl)];

        /* Org functions
         */
        public async Task CreateOrg(OrgEntity org)
        {
            // OrgId is the partition key, so a null org or OrgId is rejected before any write.
            if (org?.OrgId == null)
            {
                throw new ArgumentNullException(nameof(org));
            }

            // One row per org under Org_RowKey, holding only Name; a repeated OrgId throws
            // ItemAlreadyExistsException.
            await this.CreateRecord(this.orgTableClient, org.OrgId, Org_RowKey, orgColumns, org.Name);
        }

        public async Task UpdateOrg(OrgEntity org)
        {
            await this.UpdateRecord(this.orgTableClient, org.OrgId, Org_RowKey, orgColumns, org.Name);
        }

        /// <summary>
        /// Throws ItemNotFoundException for an unknown org rather than returning null.
        /// </summary>
        public async Task<OrgEntity> GetOrg(string orgId)
        {
            var record = await this.FetchEntity(this.orgTableClient, orgId, Org_RowKey);

            return new OrgEntity
            {
                OrgId = record.PartitionKey,
                Name = record.GetString("Name"),
            };
        }

        public async Task DeleteOrg(string orgId)
        {
            await this.DeleteEntity(this.orgTableClient, orgId, Org_RowKey);
        }

        // Columns
        private static readonly string Org_RowKey = "1";

        /// <summary>
        /// The only stored org column; UpdateOrg rewrites it in merge mode.
        /// </summary>
        private static readonly string[] orgColumns = [nameof(OrgEntity.Name)];

        /* OrgHost functions
         */
        public async Task AddOrgHost(OrgHostEntity orgHost)
        {
            // Key-only row linking a host to an org; an empty column list means the entity has no
            // properties beyond its keys.
            await this.CreateRecord(this.orgHostsTableClient, orgHost.HostId, orgHost.OrgId, Array.Empty<string>());
        }

        public async Task DeleteOrgHost(string hostId, string orgId)
        {
            await this.DeleteEntity(this.orgHostsTableClient, hostId, orgId);
        }

        public async Task<OrgHostEntity> GetOrgHost(string hostId, string orgId)
        {
            var record = await this.FetchEntity(this.orgHostsTableClient, hostId, orgId);
            return ToOrgHostEntity(record);
        }

        /// <summary>
        /// Returns the org of a host from that host's partition. Within a partition the service
        /// returns rows in row-key order, so if a host is linked to several orgs, the
        /// lexicographically smallest org id is returned.
        /// </summary>
        public async Task<string> GetOrgIdForHost(string hostId)
        {
            // An empty select list is passed because only the row key is read.
            var records = await this.FetchEntities(this.orgHostsTableClient, hostId, []);
            if (records.Count == 0)
            {
                throw new ItemNotFoundException($"Org for host \"{hostId}\" could not be found.");
            }
            // Row key here is the org id.
            return records[0].RowKey;
        }

        /// <summary>
        /// Reverse lookup across host partitions for every host linked to the org.
        /// </summary>
        public async Task<List<OrgHostEntity>> GetOrgHosts(string orgId)
        {
            var records = await this.FetchEntitiesByRowKey(this.orgHostsTableClient, orgId, Array.Empty<string>());
            return records.Select(ToOrgHostEntity).ToList();
        }

        /// <summary>
        /// Both values come from the keys because link rows have no columns.
        /// </summary>
        private static OrgHostEntity ToOrgHostEntity(TableEntity c) => new OrgHostEntity
        {
            HostId = c.PartitionKey,
            OrgId = c.RowKey,
        };



        /// <summary>
        /// Every user profile sits under this fixed row key, so the normalized email alone
        /// identifies a profile.
        /// </summary>
        const string UserProfileRowKey = "1";

        /// <summary>
        /// The membership row is keyed by the raw email and the org id. Email is not normalized
        /// here, unlike authorizations and user profiles.
        /// </summary>
        public async Task AddOrgMember(OrgMemberEntity orgMember)
        {
            await this.CreateRecord(
                this.orgMembersTableClient,
                orgMember.Email,
                orgMember.OrgId,
                orgMemberMetadataColumns,
                orgMember.Role
            );
        }

        /// <summary>
        /// Merge update of Role only; the membership must already exist.
        /// </summary>
        public async Task UpdateOrgMember(OrgMemberEntity orgMember)
        {
            await this.UpdateRecord(
                this.orgMembersTableClient,
                orgMember.Email,
                orgMember.OrgId,
                orgMemberMetadataColumns,
                orgMember.Role
            );
        }

        public async Task DeleteOrgMember(string email, string orgId)
        {
            await this.DeleteEntity(this.orgMembersTableClient, email, orgId);
        }

        /// <summary>
        /// Point read of one membership; a missing row throws ItemNotFoundException.
        /// </summary>
        public async Task<OrgMemberEntity> GetOrgMember(string email, string orgId)
        {
            var record = await this.FetchEntity(this.orgMembersTableClient, email, orgId);
            return ConvertToOrgMemberEntity(record);
        }

        /// <summary>
        /// Every org id the email belongs to, read from the row keys of the email's partition.
        /// </summary>
        public async Task<List<string>> GetOrgIdsForUser(string email)
        {
            var records = await this.FetchEntities(
                this.orgMembersTableClient,
                email,
                ["RowKey"]
            );
            return records.Select(r => r.RowKey).ToList();
        }

        /// <summary>
        /// Picks the first org id, which is the smallest in row-key order, and throws
        /// ItemNotFoundException when the user belongs to none.
        /// </summary>
        public async Task<string> GetOrgIdForUser(string email)
        {
            var orgIds = await this.GetOrgIdsForUser(email);

            if (orgIds.Count == 0)
            {
                throw new ItemNotFoundException($"No organization found for user \"{email}\".");
            }

            return orgIds[0];
        }

        /// <summary>
        /// Lists members by org id with a cross-partition row-key query; each member's email comes
        /// back as the partition key.
        /// </summary>
        public async Task<List<OrgMemberEntity>> GetOrgMembers(string orgId)
        {
            var records = await this.FetchEntitiesByRowKey(this.orgMembersTableClient, orgId, orgMemberColumns);
            return records.Select(ConvertToOrgMemberEntity).ToList();
        }

        /// <summary>
        /// Role falls back to null when the column is absent.
        /// </summary>
        private static OrgMemberEntity ConvertToOrgMemberEntity(TableEntity c) => new OrgMemberEntity
        {
            Email = c.PartitionKey,
            OrgId = c.RowKey,
            Role = c.GetString("Role")
        };

        /// <summary>
        /// The payment row is keyed by org id and transaction id; a transaction id reused within
        /// the org throws ItemAlreadyExistsException. Values follow paymentMetadataColumns.
        /// </summary>
        public async Task CreatePayment(PaymentEntity payment)
        {
            await this.CreateRecord(this.paymentsTableClient, payment.OrgId, payment.TransactionId, paymentMetadataColumns,
                                    payment.SubscriptionId, payment.PaymentDate, payment.Amount, payment.Currency);
        }

        /// <summary>
        /// Point read by org and transaction id.
        /// </summary>
        public async Task<PaymentEntity> GetPayment(string orgId, string transactionId)
        {
            var record = await this.FetchEntity(this.paymentsTableClient, orgId, transactionId);
            return ConvertToPaymentEntity(record);
        }

        /// <summary>
        /// All payments of one org, read with paymentColumns, which also lists the key columns.
        /// </summary>
        public async Task<List<PaymentEntity>> GetOrgPayments(string orgId)
        {
            var records = await this.FetchEntities(this.paymentsTableClient, orgId, paymentColumns);
            return records.Select(ConvertToPaymentEntity).ToList();
        }

        /// <summary>
        /// A missing or non-integer Amount becomes 0 through the ?? default fallback.
        /// </summary>
        private static PaymentEntity ConvertToPaymentEntity(TableEntity c) => new PaymentEntity
        {
            OrgId = c.PartitionKey,
            TransactionId = c.RowKey,
            SubscriptionId = c.GetString("SubscriptionId"),
            PaymentDate = c.GetString("PaymentDate"),
            Amount = c.GetInt32("Amount") ?? default,
            Currency = c.GetString("Currency")
        };

        /* Queries functions
         */
        public async Task CreateQuery(string applicationId, QueryEntity query)
        {
            // Creates the query's specification blob under a fresh GUID, then a row holding
            // Connection, IsCustomQuery and that GUID as Id.
            var guid = Guid.NewGuid().ToString();
            var blobPath = GetBlobPath(applicationId, QueriesFolder, guid);
            await AzureBlobStorage.GetPrivateStorage().UploadSpec(blobPath, new BinaryData(query.Specification), JsonContentType);

            await this.CreateRecord(
                this.queriesTableClient,
                applicationId,
                query.Name,
                queryColumns,
                query.Connection,
                query.IsCustomQuery,
                guid
                );
        }

        public async Task UpdateQuery(string applicationId, QueryEntity query)
        {
            // Reuses the stored blob Id when it parses as a GUID; otherwise a new GUID is
            // assigned, and the row update below stores it.
            var queryEntity = await this.GetQueryEntity(applicationId, query.Name);
            if (!Guid.TryParse(queryEntity.Id, out var guid))
            {
                guid = Guid.NewGuid();
            }

            var queryId = guid.ToString();
            var blobPath = this.GetBlobPath(applicationId, QueriesFolder, queryId);
            await AzureBlobStorage.GetPrivateStorage().UploadSpec(blobPath, new BinaryData(query.Specification), JsonContentType);

            await this.UpdateRecord(
                this.queriesTableClient,
                applicationId,
                query.Name,
                queryColumns,
                query.Connection,
                query.IsCustomQuery,
                queryId);
        }

        public async Task<IEnumerable<QueryEntity>> GetQueries(string applicationId)
        {
            // IsCustomQuery defaults to false when the column is missing or not a boolean. Id is
            // not in queryMetadataColumns, so it reads as null in this listing.
            return (await this.FetchEntities(this.queriesTableClient, applicationId, queryMetadataColumns))
                .Select(c => new QueryEntity()
                {
                    Name = c.RowKey,
                    Id = c.GetString("Id"),
                    Connection = c.GetString("Connection"),
                    IsCustomQuery = c.GetBoolean("IsCustomQuery") ?? false,
                });
        }

        /// <summary>
        /// Loads the query row only, mapping not-found to a message that names the query.
        /// </summary>
        private async Task<QueryEntity> GetQueryEntity(string applicationId, string queryName)
        {
            try
            {
                var record = await this.FetchEntity(this.queriesTableClient, applicationId, queryName);

                return new QueryEntity
                {
                    Name = record.RowKey,
                    Id = record.GetString("Id"),
                    Connection = record.GetString("Connection"),
                    IsCustomQuery = record.GetBoolean("IsCustomQuery") ?? false,
                };
            }
            catch (ItemNotFoundException)
            {
                throw new ItemNotFoundException($"Query \"{queryName}\" could not be found.");
            }
        }

        /// <summary>
        /// Reads the row, then fetches and decodes the blob named by its Id.
        /// </summary>
        public async Task<QueryEntity> GetQuery(string applicationId, string queryName)
        {
            var queryEntity = await this.GetQueryEntity(applicationId, queryName);
            var blobPath = this.GetBlobPath(applicationId, QueriesFolder, queryEntity.Id);
            var blob = await AzureBlobStorage.GetPrivateStorage().DownloadSpec(blobPath);
            queryEntity.Specification = blob.Content.ToString();
            return queryEntity;
        }

        /// <summary>
        /// Moves only the row; the blob path depends on Id, not on the query name.
        /// </summary>
        public async Task RenameQuery(string applicationId, string oldQueryName, string newQueryName)
        {
            await this.ChangeEntityRowKey(this.queriesTableClient, applicationId, oldQueryName, newQueryName);
        }

        /// <summary>
        /// Blob first, row second, mirroring the other artifact deletes.
        /// </summary>
        public async Task DeleteQuery(string applicationId, string queryName)
        {
            var queryEntity = await this.GetQueryEntity(applicationId, queryName);
            var blobPath = this.GetBlobPath(applicationId, QueriesFolder, queryEntity.Id);
            await AzureBlobStorage.GetPrivateStorage().DeleteSpec(blobPath);
            await this.DeleteEntity(this.queriesTableClient, applicationId, queryName);
        }

        /// <summary>
        /// Write order for queries: Connection, IsCustomQuery, Id.
        /// </summary>
        private static readonly string[] queryColumns = new[]
        {
            "Connection",
            "IsCustomQuery",
            "Id"
        };

        /// <summary>
        /// List projection for GetQueries, without Id.
        /// </summary>
        private static readonly string[] queryMetadataColumns = new string[] {
            "RowKey",
            "Connection",
            "IsCustomQuery"
        };

        /* Queries functions end
         */

        /* Report functions
         */
        public async Task CreateReport(string applicationId, ReportEntity report)
        {
            // Creates the report's specification blob under a fresh GUID, then a row holding Type,
            // Query and that GUID.
            var guid = Guid.NewGuid().ToString();
            var blobPath = GetBlobPath(applicationId, ReportsFolder, guid);
            await AzureBlobStorage.GetPrivateStorage().UploadSpec(blobPath, new BinaryData(report.Specification), JsonContentType);

            await this.CreateRecord(
                this.reportsTableClient,
                applicationId,
                report.Name,
                reportColumns,
                report.Type,
                report.Query,
                guid
                );
        }

        /// <summary>
        /// Keeps a valid stored GUID or assigns a new one, overwrites the blob, then merges Type,
        /// Query and Id into the row.
        /// </summary>
        public async Task UpdateReport(string applicationId, ReportEntity report)
        {
            var reportEntity = await this.GetReportEntity(applicationId, report.Name);
            if (!Guid.TryParse(reportEntity.Id, out var guid))
            {
                guid = Guid.NewGuid();
            }

            var reportId = guid.ToString();
            var blobPath = this.GetBlobPath(applicationId, ReportsFolder, reportId);
            await AzureBlobStorage.GetPrivateStorage().UploadSpec(blobPath, new BinaryData(report.Specification), JsonContentType);

            await this.UpdateRecord(
                this.reportsTableClient,
                applicationId,
                report.Name,
                reportColumns,
                report.Type,
                report.Query,
                reportId);
        }

        /// <summary>
        /// Id is not among reportMetadataColumns, so listed reports come back with a null Id.
        /// </summary>
        public async Task<IEnumerable<ReportEntity>> GetReports(string applicationId)
        {
            return (await this.FetchEntities(this.reportsTableClient, applicationId, reportMetadataColumns))
                .Select(c => new ReportEntity()
                {
                    Name = c.RowKey,
                    Id = c.GetString("Id"),
                    Type = c.GetString("Type"),
                    Query = c.GetString("Query")
                });
        }

        private async Task<ReportEntity> GetReportEntity(string applicationId, string reportName)
        {
            try
            {
                var record = await this.FetchEntity(this.reportsTableClient, applicationId, reportName);

                return new ReportEntity
                {
                    Name = record.RowKey,
                    Id = record.GetString("Id"),
                    Type = record.GetString("Type"),
                    Query = record.GetString("Query"),
                };
            }
            catch (ItemNotFoundException)
            {
                throw new ItemNotFoundException($"Report \"{reportName}\" could not be found.");
            }
        }

        /// <summary>
        /// Row lookup, then a blob download keyed by the row's Id.
        /// </summary>
        public async Task<ReportEntity> GetReport(string applicationId, string reportName)
        {
            var reportEntity = await this.GetReportEntity(applicationId, reportName);
            var blobPath = this.GetBlobPath(applicationId, ReportsFolder, reportEntity.Id);
            var blob = await AzureBlobStorage.GetPrivateStorage().DownloadSpec(blobPath);
            reportEntity.Specification = blob.Content.ToString();
            return reportEntity;
        }

        public async Task RenameReport(string applicationId, string oldReportName, string newReportName)
        {
            await this.ChangeEntityRowKey(this.reportsTableClient, applicationId, oldReportName, newReportName);
        }

        public async Task DeleteReport(string applicationId, string reportName)
        {
            var reportEntity = await this.GetReportEntity(applicationId, reportName);
            var blobPath = this.GetBlobPath(applicationId, ReportsFolder, reportEntity.Id);
            await AzureBlobStorage.GetPrivateStorage().DeleteSpec(blobPath);
            await this.DeleteEntity(this.reportsTableClient, applicationId, reportName);
        }

        /// <summary>
        /// Write order for reports: Type, Query, Id.
        /// </summary>
        private static readonly string[] reportColumns = new[]
        {
            nameof(ReportEntity.Type),
            nameof(ReportEntity.Query),
            "Id"
        };

        /// <summary>
        /// List projection for GetReports: name, Type and Query.
        /// </summary>
        private static readonly string[] reportMetadataColumns = new string[] {
            "RowKey",
            nameof(ReportEntity.Type),
            nameof(ReportEntity.Query)
        };

        /* Report functions end
         */

        /* Sheet functions
         */
        public async Task<SheetEntity> CreateSheet(string applicationId, SheetEntity sheet)
        {
            // Same blob-then-row create as the other artifacts, but the new name, Id and Query are
            // returned so the caller learns the GUID assigned.
            var guid = Guid.NewGuid().ToString();
            var blobPath = this.GetBlobPath(applicationId, SheetsFolder, guid);
            await AzureBlobStorage.GetPrivateStorage()
                .UploadSpec(blobPath, new BinaryData(sheet.Specification), JsonContentType);

            await this.CreateRecord(
                this.sheetsTableClient,
                applicationId,
                sheet.Name,
                sheetColumns,
                sheet.Query,
                guid
            );

            // The returned entity leaves Specification unset; the caller already holds it.
            return new SheetEntity { Name = sheet.Name, Id = guid, Query = sheet.Query };
        }

        /// <summary>
        /// Returns the Id actually stored, which differs from the previous one only when the old Id
        /// was not a valid GUID.
        /// </summary>
        public async Task<SheetEntity> UpdateSheet(string applicationId, SheetEntity sheet)
        {
            var sheetEntity = await this.GetSheetEntity(applicationId, sheet.Name);
            if (!Guid.TryParse(sheetEntity.Id, out var guid))
            {
                guid = Guid.NewGuid();
            }

            var sheetId = guid.ToString();
            var blobPath = this.GetBlobPath(applicationId, SheetsFolder, sheetId);
            await AzureBlobStorage.GetPrivateStorage()
                .UploadSpec(blobPath, new BinaryData(sheet.Specification), JsonContentType);

            await this.UpdateRecord(
                this.sheetsTableClient,
                applicationId,
                sheet.Name,
                sheetColumns,
                sheet.Query,
                sheetId);

            // Lets callers pick up an Id assigned during the update, for example to build
            // sheet-views paths.
            return new SheetEntity { Name = sheet.Name, Id = sheetId, Query = sheet.Query };
        }

        /// <summary>
        /// sheetMetadataColumns does not include Id, so each listed sheet has a null Id.
        /// </summary>
        public async Task<IEnumerable<SheetEntity>> GetSheets(string applicationId)
        {
            return (await this.FetchEntities(this.sheetsTableClient, applicationId, sheetMetadataColumns))
                .Select(c => new SheetEntity
                {
                    Name = c.RowKey,
                    Id = c.GetString("Id"),
                    Query = c.GetString("Query")
                });
        }

        private async Task<SheetEntity> GetSheetEntity(string applicationId, string sheetName)
        {
            try
            {
                var record = await this.FetchEntity(this.sheetsTableClient, applicationId, sheetName);

                return new SheetEntity
                {
                    Name = record.RowKey,
                    Id = record.GetString("Id"),
                    Query = record.GetString("Query"),
                };
            }
            catch (ItemNotFoundException)
            {
                throw new ItemNotFoundException($"Sheet \"{sheetName}\" could not be found.");
            }
        }

        /// <summary>
        /// Row lookup followed by a blob download keyed by the sheet's Id.
        /// </summary>
        public async Task<SheetEntity> GetSheet(string applicationId, string sheetName)
        {
            var sheetEntity = await this.GetSheetEntity(applicationId, sheetName);
            var blobPath = this.GetBlobPath(applicationId, SheetsFolder, sheetEntity.Id);
            var blob = await AzureBlobStorage.GetPrivateStorage().DownloadSpec(blobPath);
            sheetEntity.Specification = blob.Content.ToString();
            return sheetEntity;
        }

        /// <summary>
        /// Stores one user's views of one sheet as a JSON blob; a second call overwrites the first
        /// without touching any table.
        /// </summary>
        public async Task CreateOrUpdateSheetViews(string applicationId, string sheetId, string userId, string sheetViewsJson)
        {
            // The path depends on sheetId and userId only, so it is unaffected by sheet renames.
            var blobPath = GetSheetViewsBlobPath(applicationId, sheetId, userId);
            await AzureBlobStorage.GetPrivateStorage().UploadSpec(blobPath, new BinaryData(sheetViewsJson), JsonContentType);
        }

        /// <summary>
        /// Returns the stored JSON, or null when the user has none, by catching a 404 from the
        /// download.
        /// </summary>
        public async Task<string> GetSheetViews(string applicationId, string sheetId, string userId)
        {
            var blobPath = this.GetSheetViewsBlobPath(applicationId, sheetId, userId);
            try
            {
                var blob = await AzureBlobStorage.GetPrivateStorage().DownloadSpec(blobPath);
                return blob.Content.ToString();
            }
            catch (RequestFailedException exception) when (exception.Status == 404)
            {
                // Only a 404 maps to null; other storage failures reach the caller.
                return null;
            }
        }

        /// <summary>
        /// Deletes one user's views blob for the sheet; sheet rows and other users' views are left
        /// alone.
        /// </summary>
        public async Task DeleteSheetViews(string applicationId, string sheetId, string userId)
        {
            var blobPath = this.GetSheetViewsBlobPath(applicationId, sheetId, userId);
            await AzureBlobStorage.GetPrivateStorage().DeleteSpec(blobPath);
        }

        /// <summary>
        /// Renames the row only; both the specification blob and the views blobs stay under the
        /// unchanged Id.
        /// </summary>
        public async Task RenameSheet(string applicationId, string oldSheetName, string newSheetName)
        {
            await this.ChangeEntityRowKey(this.sheetsTableClient, applicationId, oldSheetName, newSheetName);
        }

        /// <summary>
        /// Deletes the specification blob and then the row.
        /// </summary>
        public async Task DeleteSheet(string applicationId, string sheetName)
        {
            var sheetEntity = await this.GetSheetEntity(applicationId, sheetName);
            var blobPath = this.GetBlobPath(applicationId, SheetsFolder, sheetEntity.Id);
            await AzureBlobStorage.GetPrivateStorage().DeleteSpec(blobPath);
            await this.DeleteEntity(this.sheetsTableClient, applicationId, sheetName);
        }

        /// <summary>
        /// Write order for sheets: Query, then Id.
        /// </summary>
        private static readonly string[] sheetColumns = new[]
        {
            nameof(SheetEntity.Query),
            "Id"
        };

        /// <summary>
        /// List projection for GetSheets: name and Query.
        /// </summary>
        private static readonly string[] sheetMetadataColumns = new string[] {
            "RowKey",
            nameof(SheetEntity.Query)
        };

        // Subscription functions
        public async Task CreateSubscription(SubscriptionEntity subscription)
        {
            // Subscription row keyed by org id and subscription id; values follow
            // subscriptionMetadataColumns.
            await this.CreateRecord(this.subscriptionsTableClient, subscription.OrgId, subscription.SubscriptionId, subscriptionMetadataColumns,
                                    subscription.BillingCycle, subscription.EndDate, subscription.Status, subscription.Product, subscription.Count);
        }

        /// <summary>
        /// Rewrites all five subscription columns in merge mode with no concurrency check.
        /// </summary>
        public async Task UpdateSubscription(SubscriptionEntity subscription)
        {
            await this.UpdateRecord(this.subscriptionsTableClient, subscription.OrgId, subscription.SubscriptionId, subscriptionMetadataColumns,
                                    subscription.BillingCycle, subscription.EndDate, subscription.Status, subscription.Product, subscription.Count);
        }

        /// <summary>
        /// Point read; a missing subscription throws ItemNotFoundException.
        /// </summary>
        public async Task<SubscriptionEntity> GetSubscription(string orgId, string subscriptionId)
        {
            var record = await this.FetchEntity(this.subscriptionsTableClient, orgId, subscriptionId);
            return ConvertToSubscriptionEntity(record);
        }

        /// <summary>
        /// Every subscription of one org, projected with subscriptionColumns, which includes the
        /// keys.
        /// </summary>
        public async Task<List<SubscriptionEntity>> GetOrgSubscriptions(string orgId)
        {
            var records = await this.FetchEntities(this.subscriptionsTableClient, orgId, subscriptionColumns);
            return records.Select(ConvertToSubscriptionEntity).ToList();
        }

        public async Task DeleteSubscription(string orgId, string subscriptionId)
        {
            await this.DeleteEntity(this.subscriptionsTableClient, orgId, subscriptionId);
        }

        // Helper method to convert record to entity
        private static SubscriptionEntity ConvertToSubscriptionEntity(TableEntity c) => new SubscriptionEntity
        {
            OrgId = c.PartitionKey,
            SubscriptionId = c.RowKey,
            BillingCycle = c.GetString("BillingCycle"),
            EndDate = c.GetString("EndDate"),
            Status = c.GetString("Status"),
            Product = c.GetString("Product"),
            Count = c.GetInt32("Count") ?? default
        };

        /// <summary>
        /// Projection for GetOrgMembers; it includes both keys because ConvertToOrgMemberEntity
        /// reads Email and OrgId from them.
        /// </summary>
        private static readonly string[] orgMemberColumns = new[]
        {
            "PartitionKey",
            "RowKey",
            nameof(OrgMemberEntity.Role)
        };

        /// <summary>
        /// Write list for org members: Role is the only non-key column.
        /// </summary>
        private static readonly string[] orgMemberMetadataColumns = new[]
        {
            nameof(OrgMemberEntity.Role)
        };

        /// <summary>
        /// Read projection for GetOrgPayments. Here the "Columns" array is used for reads and the
        /// "MetadataColumns" array for writes, the reverse of the artifact tables' naming.
        /// </summary>
        private static readonly string[] paymentColumns = new[]
        {
            "PartitionKey",
            "RowKey",
            nameof(PaymentEntity.SubscriptionId),
            nameof(PaymentEntity.PaymentDate),
            nameof(PaymentEntity.Amount),
            nameof(PaymentEntity.Currency)
        };

        /// <summary>
        /// Write order for payments: SubscriptionId, PaymentDate, Amount, Currency, matching
        /// CreatePayment's argument list.
        /// </summary>
        private static readonly string[] paymentMetadataColumns = new[]
        {
            nameof(PaymentEntity.SubscriptionId),
            nameof(PaymentEntity.PaymentDate),
            nameof(PaymentEntity.Amount),
            nameof(PaymentEntity.Currency)
        };

        /// <summary>
        /// Read projection for GetOrgSubscriptions, keys included.
        /// </summary>
        private static readonly string[] subscriptionColumns = new[] { "PartitionKey", "RowKey", nameof(SubscriptionEntity.BillingCycle),
                                                                       nameof(SubscriptionEntity.EndDate), nameof(SubscriptionEntity.Status), nameof(SubscriptionEntity.Product), nameof(SubscriptionEntity.Count) };
        /// <summary>
        /// Write order for subscriptions: BillingCycle, EndDate, Status, Product, Count.
        /// </summary>
        private static readonly string[] subscriptionMetadataColumns = new[] { nameof(SubscriptionEntity.BillingCycle), nameof(SubscriptionEntity.EndDate),
                                                                               nameof(SubscriptionEntity.Status), nameof(SubscriptionEntity.Product), nameof(SubscriptionEntity.Count) };

        /// <summary>
        /// Profile column names come from UserProfileEntity via nameof and must be declared before
        /// userProfileColumns, which copies their values during static initialization.
        /// </summary>
        private static readonly string IdField = nameof(UserProfileEntity.Id);
        private static readonly string FullNameField = nameof(UserProfileEntity.FullName);
        private static readonly string IdentityProviderField = nameof(UserProfileEntity.IdentityProvider);
        private static readonly string IdentityProviderUserIdField = nameof(UserProfileEntity.IdentityProviderUserId);
        private static readonly string FirstLoginDateField = nameof(UserProfileEntity.FirstLoginDate);
        private static readonly string LastLoginDateField = nameof(UserProfileEntity.LastLoginDate);
        private static readonly string IsDisabledField = nameof(UserProfileEntity.IsDisabled);

        /// <summary>
        /// Write order for CreateUserProfile; the seven values passed there must line up with this
        /// array.
        /// </summary>
        private static readonly string[] userProfileColumns = new string[]
        {
            IdField,
            FullNameField,
            IdentityProviderField,
            IdentityProviderUserIdField,
            FirstLoginDateField,
            LastLoginDateField,
            IsDisabledField
        };

        /// <summary>
        /// Inserts the profile under the normalized email and the fixed row key; an existing
        /// profile for that email throws ItemAlreadyExistsException.
        /// </summary>
        public async Task CreateUserProfile(UserProfileEntity profile)
        {
            // NormalizeEmail makes the key match what GetUserProfileByEmail looks up, whatever the
            // caller's casing.
            await this.CreateRecord(
                this.userProfilesTableClient,
                NormalizeEmail(profile.Email),
                UserProfileRowKey,
                userProfileColumns,
                profile.Id,
                profile.FullName,
                profile.IdentityProvider,
                profile.IdentityProviderUserId,
                profile.FirstLoginDate,
                profile.LastLoginDate,
                profile.IsDisabled
            );
        }

        /// <summary>
        /// Point read by normalized email. IsDisabled falls back to false when the column is absent
        /// or not a boolean.
        /// </summary>
        public async Task<UserProfileEntity> GetUserProfileByEmail(string email)
        {
            var record = await this.FetchEntity(this.userProfilesTableClient, NormalizeEmail(email), UserProfileRowKey);
            return new UserProfileEntity
            {
                Email = record.PartitionKey,
                Id = record.GetString(IdField),
                FullName = record.GetString(FullNameField),
                IdentityProvider = record.GetString(IdentityProviderField),
                IdentityProviderUserId = record.GetString(IdentityProviderUserIdField),
                FirstLoginDate = record.GetString(FirstLoginDateField),
                LastLoginDate = record.GetString(LastLoginDateField),
                IsDisabled = record.GetBoolean(IsDisabledField) ?? false
            };
        }

        /// <summary>
        /// Read-then-create. If another caller creates the same profile between the read and the
        /// insert, the insert's ItemAlreadyExistsException propagates from here.
        /// </summary>
        public async Task<UserProfileEntity> GetOrCreateUserProfile(string email, string fullName, string identityProvider, string identityProviderUserId)
        {
            try
            {
                return await this.GetUserProfileByEmail(email);
            }
            catch (ItemNotFoundException)
            {
                // Both login dates are set to the same UTC instant in round-trip ISO 8601 form, so
                // first and last login match on a new profile.
                var now = DateTime.UtcNow.ToString("o");
                var profile = new UserProfileEntity
                {
                    Email = NormalizeEmail(email),
                    Id = Guid.NewGuid().ToString(),
                    FullName = fullName,
                    IdentityProvider = identityProvider,
                    IdentityProviderUserId = identityProviderUserId,
                    FirstLoginDate = now,
                    LastLoginDate = now,
                    IsDisabled = false
                };
                // The returned object is the one just written, so its Email is the normalized
                // form, not the raw argument.
                await this.CreateUserProfile(profile);
                return profile;
            }
        }

        /// <summary>
        /// Merges only LastLoginDate, stored as a round-trip ISO 8601 UTC string; the profile must
        /// already exist.
        /// </summary>
        public async Task UpdateLastLoginDate(string email)
        {
            await this.UpdateRecord(
                this.userProfilesTableClient,
                NormalizeEmail(email),
                UserProfileRowKey,
                [LastLoginDateField],
                DateTime.UtcNow.ToString("o")
            );
        }

        /// <summary>
        /// Merges only the IsDisabled flag, stored as a boolean column.
        /// </summary>
        public async Task SetUserProfileDisabled(string email, bool isDisabled)
        {
            await this.UpdateRecord(
                this.userProfilesTableClient,
                NormalizeEmail(email),
                UserProfileRowKey,
                [IsDisabledField],
                isDisabled
            );
        }

        /// <summary>
        /// Deletes the single profile row for the normalized email.
        /// </summary>
        public async Task DeleteUserProfile(string email)
        {
            await this.DeleteEntity(this.userProfilesTableClient, NormalizeEmail(email), UserProfileRowKey);
        }
    }
