using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Zenrilin.DataProviders;

namespace Zenrilin.Models
{
    public class App
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Role { get; set; }
    }

    public class AppInfo
    {
        public string AppId { get; set; }
        public string Name { get; set; }
        public int ConnectionCount { get; set; }
        public int QueryCount { get; set; }
        public int SheetCount { get; set; }
        public int FormCount { get; set; }
        public int ReportCount { get; set; }
        public int DashboardCount { get; set; }
    }

    /// <summary>
    /// Specification holds the encrypted text; the plain text is produced by decrypting on each
    /// call to GetPlainTextSpecification.
    /// </summary>
    public class Artifact
    {
        public string Name { get; set; }
        public ArtifactType ArtifactType { get; set; }
        public string Specification { get; set; }

        static private readonly string EncryptionKey = "<encryption-key>";

        public Artifact(string name, ArtifactType artifactType, string plainTextSpecification)
        {
            Name = name;
            ArtifactType = artifactType;
            SetPlainTextSpecification(plainTextSpecification);
        }

        public string GetPlainTextSpecification()
        {
            return EncryptDecrypt.DecryptTextFromText(Specification, EncryptionKey);
        }

        /// <summary>
        /// Every assignment through this method re-encrypts; assigning Specification directly
        /// expects text that is already encrypted.
        /// </summary>
        public void SetPlainTextSpecification(string plainTextSpecification)
        {
            Specification = EncryptDecrypt.EncryptTextAsText(plainTextSpecification, EncryptionKey);
        }
    }

    public class AttachmentUpdateData
    {
        public AttachmentAction Action { get; set; }
        public string FormName { get; set; }
        public string SheetName { get; set; }
        public ColumnAndValue[] PrimaryKeyValues { get; set; }
        public string AttachmentField { get; set; }
        public Attachment Attachment { get; set; }
        public string AttachmentId { get; set; }
        public string NewName { get; set; }
    }

    public class AttachmentUtils
    {
        public static async Task<List<Attachment>> PerformActionOnField(string appId, string userEmail, string userId, IStorage storage,
            AttachmentUpdateData attachmentUpdateData)
        {
            Specification.Query query;

            // A form name takes precedence; the sheet is used only when no form name is given, and
            // sheets are looked up per user.
            if (!string.IsNullOrEmpty(attachmentUpdateData.FormName))
            {
                Specification.Form form = await storage.GetForm(appId, attachmentUpdateData.FormName);
                query = await storage.GetQuery(appId, form.QueryName);
            }
            else
            {
                Specification.Sheet sheet = await storage.GetSheet(appId, attachmentUpdateData.SheetName, userId);
                query = await storage.GetQuery(appId, sheet.QueryName);
            }

            Specification.Connection connection = await StorageUtils.GetConnection(storage, appId, query.ConnectionName);

            // Select the record first as the edit functions do and get the value of the attachments field
            Specification.Query selectQuery = Utils.DeepClone(query);

            object[] selectValues = await QueryExecutor.ReadSingleRecord(userEmail, false, connection, selectQuery, attachmentUpdateData.PrimaryKeyValues);

            // The index is taken from the original query's Fields; the deep clone keeps the same
            // field order, so it also indexes selectValues.
            int fieldIndex = query.Fields.FindIndex(q => q.FieldName == attachmentUpdateData.AttachmentField);

            if (fieldIndex == -1)
            {
                throw new System.ApplicationException("Attachment field not found");
            }

            // A non-string value such as a database null becomes null here and is treated as an
            // empty attachment list.
            string value = selectValues[fieldIndex] as string;
            List<Attachment> attachments = new List<Attachment>();

            if (!string.IsNullOrEmpty(value))
            {
                try
                {
                    var deserialized = JsonConvert.DeserializeObject<List<Attachment>>(value);
                    if (deserialized != null)
                    {
                        // Entries lacking Id, AppId or Name are dropped here, so the write below
                        // also removes them from the stored field.
                        attachments = deserialized.Where(a => a.Id != null && a.AppId != null && a.Name != null).ToList();
                    }
                }
                catch (JsonException)
                {
                    // If deserialization fails, start with empty list
                }
            }

            // Actions outside Add, Remove and Rename leave the list as read, but it is still
            // serialized and written back below.
            switch (attachmentUpdateData.Action)
            {
                case AttachmentAction.Add:
                    // The app id comes from the caller's appId, not from the uploaded data;
                    // DeleteAttachmentsInRecord later deletes only entries whose AppId matches the
                    // app, so this stamp decides which app owns the file.
                    attachmentUpdateData.Attachment.AppId = appId;
                    attachments.Add(attachmentUpdateData.Attachment);
                    break;
                case AttachmentAction.Remove:
                    // Removes every entry with that id; an unknown id leaves the list unchanged.
                    attachments.RemoveAll(a => a.Id == attachmentUpdateData.AttachmentId);
                    break;
                case AttachmentAction.Rename:
                    Attachment attachmentToRename = attachments.Find(a => a.Id == attachmentUpdateData.AttachmentId);
                    attachmentToRename.Name = attachmentUpdateData.NewName;
                    break;
            }

            string newValue = JsonConvert.SerializeObject(attachments, SpecificationSerializer.serializerSettings);

            IDataProvider dataProvider = ProviderConfig.CreateDataProvider(connection);
            try
            {
                // Only the first table of the query is updated. The field is matched by its alias,
                // and the column by the field's underlying name.
                var table = query.QueryBuilderData.Tables[0];
                var field = table.Fields.Find(f => f.Alias == attachmentUpdateData.AttachmentField);

                // Build columns list including the field to update and all primary key columns
                List<Specification.Column> columns = new List<Specification.Column>();
                var columnToUpdate = table.Columns.FirstOrDefault(c => c.Name == field.Name);
                columns.Add(columnToUpdate);

                columns.AddRange(attachmentUpdateData.PrimaryKeyValues
                    .Select(columnAndValue => table.Columns.FirstOrDefault(c => c.Name == columnAndValue.Column)));

                await dataProvider.UpdateRecord(
                    null,
                    table.Schema,
                    table.Name,
                    attachmentUpdateData.PrimaryKeyValues,  // Always pass primary key to target record
                    new Specification.DatabaseField[] { field },
                    columns.ToArray(),
                    null,
                    new object[] { newValue },
                    true,
                    false);
                
                return attachments;
            }
            finally
            {
                // The provider is disposed whether or not the update throws.
                if (dataProvider != null)
                {
                    dataProvider.Dispose();
                }
            }
        }

        /// <summary>
        /// Deletes all attachments in a record.
        /// </summary>
        public static async Task DeleteAttachmentsInRecord(
            IAttachmentStorage attachmentStorage,
            Microsoft.Extensions.Logging.ILogger logger,
            string userEmail,
            string appId,
            List<Specification.Value> values,
            Specification.Query query,
            Specification.Connection connection,
            ColumnAndValue[] primaryKeyValues)
        {
            // Returns before touching storage or the database when the form has no attachment
            // inputs.
            bool hasAttachmentFields = values.Any(value => value.InputType == Specification.InputType.Attachments);
            if (!hasAttachmentFields)
            {
                return;
            }

            try
            {
                attachmentStorage.ValidateConfiguration();
            }
            catch (System.Exception ex)
            {
                // An unconfigured storage is not an error here; the record delete goes on and no
                // files are removed.
                logger.LogDebug(ex, "[{Operation}] Attachment storage not configured, skipping attachment deletion", "DeleteAttachmentsInRecord");
                return;
            }

            object[] values2;

            try
            {
                // Clone the query to avoid messing it up
                Specification.Query query2 = Utils.DeepClone(query);

                // The record is read by primary key, so this must run before the row is deleted;
                // afterwards the read finds nothing and no files are removed.
                values2 = await QueryExecutor.ReadSingleRecord(userEmail, false, connection, query2, primaryKeyValues);
            }
            catch (Zenrilin.DataProviders.RecordNotFoundException)
            {
                return;
            }

            List<Attachment> attachments = new List<Attachment>();

            for (int i = 0; i < values.Count; i++)
            {
                Specification.Value value = values[i];
                if (value.InputType == Specification.InputType.Attachments)
                {
                    int valueIndex2 = query.Fields.FindIndex(f => f.FieldName == value.ValueField);
                    if (valueIndex2 != -1)
                    {
                        // values2 follows the field order of the query, which the clone keeps.
                        string attachmentsJson = values2[valueIndex2] as string;
                        if (!string.IsNullOrEmpty(attachmentsJson))
                        {
                            try
                            {
                                var deserialized = Newtonsoft.Json.JsonConvert.DeserializeObject<Attachment[]>(attachmentsJson, SpecificationSerializer.serializerSettings);
                                if (deserialized != null)
                                {
                                    attachments.AddRange(deserialized);
                                }
                            }
                            catch (Newtonsoft.Json.JsonException)
                            {
                                // If deserialization fails, skip this field
                            }
                        }
                    }
                }
            }

            // Entries stamped with another app id are left in storage.
            foreach (var attachment in attachments.Where(a => a.AppId == appId))
            {
                // The deletes are not awaited: the method returns before they finish, and failures
                // are only logged.
                _ = attachmentStorage.DeleteAttachment(attachment).ContinueWith(t =>
                {
                    if (t.IsFaulted)
                    {
                        logger.LogError(t.Exception, "[{Operation}] failed to delete {AttachmentId} for {UserEmail} in app {AppId}",
                            "DeleteAttachmentsInRecord", attachment.Id, userEmail, appId);
                    }
                }, TaskContinuationOptions.OnlyOnFaulted);
            }
        }

        /// <summary>
        /// Deletes the attachment folder for the specified app
        /// </summary>
        public static void DeleteApplicationAttachmentFolder(
            IAttachmentStorage attachmentStorage,
            Microsoft.Extensions.Logging.ILogger logger,
            string userEmail,
            string appId)
        {
            // The folder delete is not awaited; the method returns at once, and a failure is only
            // logged.
            _ = attachmentStorage.DeleteAppFolder(appId).ContinueWith(t =>
            {
                if (t.IsFaulted)
                {
                    logger.LogError(t.Exception, "[{Operation}] failed to delete attachment folder for {UserEmail} in app {AppId}",
                        "DeleteApplicationAttachmentFolder", userEmail, appId);
                }
            }, TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Returns the set of attachment column names for query fields matching Attachments input type.
        /// Returns null if no attachment columns are found.
        /// </summary>
        public static HashSet<string> GetAttachmentColumnNames(Specification.Query query, List<Specification.Value> values)
        {
            // Only the first table is searched.
            var tables = query.QueryBuilderData.Tables;
            var table = tables[0];
            HashSet<string> attachmentColumns = null;

            foreach (Specification.Value value in values)
            {
                if (value.InputType == Specification.InputType.Attachments)
                {
                    var alias = value.ValueField;
                    var field = table.Fields.FirstOrDefault(field2 => field2.Alias == alias);
                    if (field != null)
                    {
                        if (attachmentColumns == null)
                        {
                            attachmentColumns = new HashSet<string>();
                        }
                        attachmentColumns.Add(field.Name);
                    }
                }
            }

            // Null rather than an empty set when no attachment column matches, so callers must
            // check for null.
            return attachmentColumns;
        }

        // Dangerous file extensions that should be blocked from uploads
        private static readonly HashSet<string> BlockedExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            // Windows executables and scripts
            ".exe", ".com", ".bat", ".cmd", ".msi", ".scr", ".ps1", ".vbs", ".vbe", ".js", ".jse",
            ".wsf", ".wsh", ".lnk", ".url", ".scf",
            // Macro-enabled Office documents
            ".docm", ".xlsm", ".pptm", ".dotm", ".xltm",
            // Other potentially dangerous formats
            ".hta", ".pif", ".cpl", ".msc", ".reg", ".jar", ".app", ".dmg", ".pkg", ".desktop"
        };

        /// <summary>
        /// Checks if a filename has a blocked extension.
        /// </summary>
        public static bool HasBlockedExtension(string fileName)
        {
            // A null or empty name is not treated as blocked.
            if (string.IsNullOrEmpty(fileName))
                return false;

            // Only the last extension counts: "report.exe.txt" yields ".txt" and passes, while
            // "setup.EXE" is blocked because the set ignores case. A name without a dot yields an
            // empty extension and passes.
            string extension = Path.GetExtension(fileName);
            return BlockedExtensions.Contains(extension);
        }
    }

    public class Cell
    {
        public object RawValue { get; set; }
        public string FormattedValue { get; set; }
    }

    public class ChatSettings
    {
        public bool HaveClaudeApiKey { get; set; }
        public string ClaudeApiKey { get; set; }
    }

    public class ColumnAndValue
    {
        public string Column { get; set; }
        public object Value { get; set; }

        /// <summary>
        /// A null Value prints as an empty string, giving "Col = ".
        /// </summary>
        public override string ToString()
        {
            return Convert.ToString(Column) + " = " + Convert.ToString(Value);
        }
    }
}
