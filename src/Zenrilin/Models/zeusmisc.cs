/*
 * Plain data models for apps, per-app artifact counts, grid cells, chat settings and column-value
 * pairs, plus Artifact, which keeps its specification encrypted. Artifact sends every read and
 * write of the readable specification through EncryptDecrypt with one process-wide key. Callers
 * must use its get and set methods, not the Specification property, to work with plain text.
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

        /// <summary>
        /// Read once when the type is initialized, so changing the environment variable later has
        /// no effect. When the variable is unset, the built-in string is used instead.
        /// </summary>
        static private readonly string EncryptionKey = Environment.GetEnvironmentVariable("ZENRILIN_ARTIFACT_ENCRYPTION_KEY") ?? "<encryption-key>";

        public Artifact(string name, ArtifactType artifactType, string plainTextSpecification)
        {
            Name = name;
            ArtifactType = artifactType;
            // Goes through the setter so Specification holds encrypted text from the start.
            SetPlainTextSpecification(plainTextSpecification);
        }

        public string GetPlainTextSpecification()
        {
            // Decrypts on every call with no caching. It only succeeds for text encrypted under
            // the same EncryptionKey.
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

    public class Cell
    {
        public object RawValue { get; set; }
        public string FormattedValue { get; set; }
    }

    public class ChatSettings
    {
        /// <summary>
        /// Set on its own, not derived from ClaudeApiKey, so the two can disagree.
        /// </summary>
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
            // For example, Column "Age" with Value 42 gives "Age = 42".
            return Column + " = " + Convert.ToString(Value);
        }
    }
}
