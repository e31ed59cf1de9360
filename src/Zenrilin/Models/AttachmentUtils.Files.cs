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
    public partial class AttachmentUtils
    {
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
            var table = query.QueryBuilderData.Tables[0];
            HashSet<string> attachmentColumns = null;

            foreach (Specification.Value value in values)
            {
                if (value.InputType == Specification.InputType.Attachment)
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
}
