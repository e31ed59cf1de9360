/*
 * Changes and removes the attachment lists that a record keeps as JSON text in a database column.
 * PerformActionOnField finds the query and connection through the form or sheet. It reads the
 * record by primary key, turns the field's text into a list, adds, removes or renames one entry,
 * and writes the whole list back through a data provider. DeleteAttachmentsInRecord reads the
 * record's attachment fields before calling the delete it is given. It then starts removing each
 * file from attachment storage without waiting for it.
 */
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
    /// <summary>
    /// Carries one change to a record's attachment field; which properties are read depends on
    /// Action.
    /// </summary>
    public class AttachmentUpdateData
    {
        public AttachmentAction Action { get; set; }
        /// <summary>
        /// When set, the form's query is used and SheetName is ignored.
        /// </summary>
        public string FormName { get; set; }
        /// <summary>
        /// Read only when FormName is null or empty; the sheet is looked up with the caller's user
        /// id.
        /// </summary>
        public string SheetName { get; set; }
        /// <summary>
        /// Identifies the record both for the read and for the update.
        /// </summary>
        public ColumnAndValue[] PrimaryKeyValues { get; set; }
        /// <summary>
        /// Matched against a query field's FieldName to find the value read, and against the first
        /// table's field Alias to find the column written.
        /// </summary>
        public string AttachmentField { get; set; }
        /// <summary>
        /// Used only by Add; its AppId is overwritten with the app being changed.
        /// </summary>
        public Attachment Attachment { get; set; }
        /// <summary>
        /// Used by Remove and Rename.
        /// </summary>
        public string AttachmentId { get; set; }
        /// <summary>
        /// Used only by Rename.
        /// </summary>
        public string NewName { get; set; }
    }

    public partial class AttachmentUtils
    {
        /// <summary>
        /// Returns the list as it was written, so the caller sees the field's new contents.
        /// </summary>
        public static async Task<List<Attachment>> PerformActionOnField(string appId, string userEmail, string userId, IStorage storage,
            AttachmentUpdateData attachmentUpdateData)
        {
            Specification.Query query;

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

            // Reads without row-level security. Only the copy goes to the read, since the query
            // itself is used below for field positions and the table.
            object[] selectValues = await QueryExecutor.ReadSingleRecord(userEmail, false, connection, selectQuery, attachmentUpdateData.PrimaryKeyValues);

            // selectValues is indexed by this position, so it relies on the read returning values
            // in the order of query.Fields.
            int fieldIndex = query.Fields.FindIndex(q => q.FieldName == attachmentUpdateData.AttachmentField);

            if (fieldIndex == -1)
            {
                throw new System.ApplicationException("Attachment field not found");
            }

            // A null or non-string value counts as an empty list, so the first Add starts a new
            // one.
            string value = selectValues[fieldIndex] as string;
            List<Attachment> attachments = new List<Attachment>();

            if (!string.IsNullOrEmpty(value))
            {
                try
                {
                    var deserialized = JsonConvert.DeserializeObject<List<Attachment>>(value);
                    if (deserialized != null)
                    {
                        // Entries lacking an Id, AppId or Name are dropped here and, as the whole
                        // list is written back, disappear from the field; JSON null gives an empty
                        // list.
                        attachments = deserialized.Where(a => a.Id != null && a.AppId != null && a.Name != null).ToList();
                    }
                }
                catch (JsonException)
                {
                    // Writing a list back would erase what the field holds.
                    throw new System.ApplicationException("The attachment field does not hold a list of attachments.");
                }
            }

            switch (attachmentUpdateData.Action)
            {
                case AttachmentAction.Add:
                    // The caller's app id replaces whatever the upload carried; no check is made
                    // for an existing entry with the same id.
                    attachmentUpdateData.Attachment.AppId = appId;
                    attachments.Add(attachmentUpdateData.Attachment);
                    break;
                case AttachmentAction.Remove:
                    // Removes every entry with that id; when none matches, the unchanged list is
                    // still written back.
                    attachments.RemoveAll(a => a.Id == attachmentUpdateData.AttachmentId);
                    break;
                case AttachmentAction.Rename:
                    // Only the first entry with the id is renamed; a missing id throws before
                    // anything is written.
                    Attachment attachmentToRename = attachments.Find(a => a.Id == attachmentUpdateData.AttachmentId)
                        ?? throw new System.ApplicationException("Attachment not found");
                    attachmentToRename.Name = attachmentUpdateData.NewName;
                    break;
            }

            string newValue = JsonConvert.SerializeObject(attachments, SpecificationSerializer.serializerSettings);

            // The provider is disposed in the finally block whether the update succeeds or throws.
            IDataProvider dataProvider = ProviderConfig.CreateDataProvider(connection);
            try
            {
                var table = query.QueryBuilderData.Tables[0];
                var field = table.Fields.Find(f => f.Alias == attachmentUpdateData.AttachmentField);

                // Build columns list including the field to update and all primary key columns
                List<Specification.Column> columns = new List<Specification.Column>();
                // columns holds the updated column first, then one column per primary key value in
                // the order of PrimaryKeyValues.
                var columnToUpdate = table.Columns.FirstOrDefault(c => c.Name == field.Name);
                columns.Add(columnToUpdate);

                columns.AddRange(attachmentUpdateData.PrimaryKeyValues
                    .Select(columnAndValue => table.Columns.FirstOrDefault(c => c.Name == columnAndValue.Column)));

                // Only this one field gets a new value, and it is the whole list, so anything
                // written to the field since the read is replaced.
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
                if (dataProvider != null)
                {
                    dataProvider.Dispose();
                }
            }
        }

        /// <summary>
        /// Deletes a record through deleteRecord, and then all attachments in it. The files go
        /// only once deleteRecord has returned, so a failed delete leaves them.
        /// </summary>
        public static async Task DeleteAttachmentsInRecord(
            IAttachmentStorage attachmentStorage,
            Microsoft.Extensions.Logging.ILogger logger,
            string userEmail,
            string appId,
            List<Specification.Value> values,
            Specification.Query query,
            Specification.Connection connection,
            ColumnAndValue[] primaryKeyValues,
            bool rowLevelSecurityEnabled,
            Func<Task> deleteRecord)
        {
            // Only deletes the record, touching no storage, when the form has no attachment
            // inputs.
            bool hasAttachmentFields = values.Any(value => value.InputType == Specification.InputType.Attachment);
            // With no attachment inputs the record is deleted without being read and storage is
            // not touched.
            if (!hasAttachmentFields)
            {
                await deleteRecord();
                return;
            }

            try
            {
                attachmentStorage.ValidateConfiguration();
            }
            catch (System.Exception ex)
            {
                // Storage that fails validation is logged at debug level only; the record is still
                // deleted and its files stay.
                logger.LogDebug(ex, "[{Operation}] Attachment storage not configured, skipping attachment deletion", "DeleteAttachmentsInRecord");
                await deleteRecord();
                return;
            }

            object[] recordValues;

            try
            {
                // Clone the query to avoid messing it up
                Specification.Query queryCopy = Utils.DeepClone(query);

                // The record is read by primary key, so this must run before the row is deleted;
                // afterwards the read finds nothing and no files are removed. A row that
                // row-level security hides from the user is not found, and its files stay.
                recordValues = await QueryExecutor.ReadSingleRecord(userEmail, rowLevelSecurityEnabled, connection, queryCopy, primaryKeyValues);
            }
            catch (Zenrilin.DataProviders.RecordNotFoundException)
            {
                // A record the read cannot find is still passed to deleteRecord, and no files are
                // removed.
                await deleteRecord();
                return;
            }

            List<Attachment> attachments = new List<Attachment>();

            for (int i = 0; i < values.Count; i++)
            {
                Specification.Value value = values[i];
                if (value.InputType == Specification.InputType.Attachment)
                {
                    // Each attachment input is looked up among the query's fields by ValueField;
                    // an input with no matching field adds nothing.
                    int fieldIndex = query.Fields.FindIndex(f => f.FieldName == value.ValueField);
                    if (fieldIndex != -1)
                    {
                        // recordValues follows the field order of the query, which the clone keeps.
                        string attachmentsJson = recordValues[fieldIndex] as string;
                        if (!string.IsNullOrEmpty(attachmentsJson))
                        {
                            try
                            {
                                // Unlike PerformActionOnField, entries here are read with the
                                // specification serializer settings and are not filtered for
                                // missing properties.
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

            // Files are collected first and deleted only after the record is gone; if deleteRecord
            // throws, the method ends before any file is touched.
            await deleteRecord();

            // Only attachments recorded for this app are deleted; an entry naming another app id
            // stays in storage.
            foreach (var attachment in attachments.Where(a => a.AppId == appId))
            {
                // Each deletion runs unawaited, so the method returns before the files are gone; a
                // failure is logged, not thrown.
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
    }
}
