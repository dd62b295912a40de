/*
 * Builds and edits a JSON configuration file for a given product and records every effective
 * change it makes. Create produces a fresh in-memory body with a schema reference, an optional
 * compatibility version and a pointer to the docs. Load reads an existing file through the base
 * class, and LoadOrCreate picks between the two by whether the path exists. The overridden set and
 * delete methods read the prior value first, then record the key, the new value and the old value
 * in AppliedChanges, so callers can report what a run actually altered.
 */
#nullable disable
using Newtonsoft.Json;

namespace BelroDor.Configuration
{
    public class BelroDorConfigFileWriter : Utils.WritableJsonFile
    {
        public static string GetCompatibilityVersion()
        {
            // Only the major part of the minimum inclusive compatibility version is used, so a
            // minimum of 3.x yields "3".
            return Tracing.AppEnvironment.ProductCompatibilityVersion.MinInclusive.Major.ToString();
        }

        public static BelroDorConfigFileWriter Create(
          string filePath,
          BelroDorProduct product,
          IO.IFileSystem fileSystem,
          Utils.IWritableTextFile writableTextFile = null,
          bool userSpecificConfiguration = false)
        {
            var belroDorConfigFileWriter = new BelroDorConfigFileWriter(fileSystem, writableTextFile);
            belroDorConfigFileWriter.New(filePath, null);
            // User-specific files get no compatibilityVersion line, so the schema line is directly
            // followed by the comment block. For a product file with major version 3 this line
            // reads "compatibilityVersion": "3".
            string str1 = userSpecificConfiguration ? "" : "  \"compatibilityVersion\": \"" + GetCompatibilityVersion() + "\"" + Environment.NewLine;
            string schemaUrl = GetSchemaUrl(product, userSpecificConfiguration);
            // The text is assembled by hand rather than serialized because it carries // comments,
            // which plain JSON serialization cannot emit.
            string str2 = "{\r\n  \"$schema\": \"" + schemaUrl + "\",\r\n" + str1 + "  //\r\n  // See configuration options and samples at " + GetDocUrl(product, userSpecificConfiguration) + ".\r\n  //\r\n}";
            belroDorConfigFileWriter.FileContent = str2;
            return belroDorConfigFileWriter;
        }

        public static string GetSchemaUrl(BelroDorProduct product, bool userSpecificConfiguration)
        {
            if (userSpecificConfiguration)
                return "https://schemas.vendor.example/belrodor-user-config-latest.json";
            // Product files use a schema versioned by the same major number as
            // compatibilityVersion, keeping the two in step. Any product value without an arm here
            // throws NotSupportedException.
            return product switch
            {
                BelroDorProduct.AzureDevOpsExpert => "https://schemas.vendor.example/belrodor4azuredevops-config-v" + GetCompatibilityVersion() + "-latest.json",
                BelroDorProduct.JiraPro => "https://schemas.vendor.example/belrodor4jira-config-v" + GetCompatibilityVersion() + "-latest.json",
                _ => throw new NotSupportedException(),
            };
        }

        private static string GetDocUrl(BelroDorProduct product, bool userSpecificConfiguration)
        {
            if (userSpecificConfiguration)
                return "https://docs.vendor.example/belrodor-config";
            // As in GetSchemaUrl, products outside these two cases throw NotSupportedException.
            switch (product)
            {
                case BelroDorProduct.AzureDevOpsExpert:
                    return "https://docs.vendor.example/belrodor-config";
                case BelroDorProduct.JiraPro:
                    return "https://docs.vendor.example/belrodor-jira-config";
                default:
                    throw new NotSupportedException();
            }
        }

        public static BelroDorConfigFileWriter Load(
          string filePath,
          BelroDorProduct product,
          IO.IFileSystem fileSystem,
          Utils.IWritableTextFile writableTextFile = null,
          bool userSpecificConfiguration = false)
        {
            var belroDorConfigFileWriter = new BelroDorConfigFileWriter(fileSystem, writableTextFile);
            ((Utils.IWritableTextFile)belroDorConfigFileWriter).Load(filePath);
            return belroDorConfigFileWriter;
        }

        public static BelroDorConfigFileWriter LoadOrCreate(
          string filePath,
          BelroDorProduct product,
          IO.IFileSystem fileSystem,
          Utils.IWritableTextFile writableTextFile = null,
          bool userSpecificConfiguration = false)
        {
            // Creating only when the file is absent means an existing file is never overwritten
            // with the template.
            return !fileSystem.File.Exists(filePath) ? Create(filePath, product, fileSystem, writableTextFile, userSpecificConfiguration) : Load(filePath, product, fileSystem, writableTextFile, userSpecificConfiguration);
        }

        /// <summary>
        /// Each entry holds the key path, the new value (or DeletedNodeValue) and the value read
        /// just before the change.
        /// </summary>
        public List<(string Path, object Value, object OldValue)> AppliedChanges { get; } = new List<(string, object, object)>();

        private BelroDorConfigFileWriter(
          IO.IFileSystem fileSystem,
          Utils.IWritableTextFile writableTextFile)
          : base(fileSystem, writableTextFile)
        {
        }

        /// <summary>
        /// Shared sentinel stored as the Value of a deletion entry; compare against it by
        /// reference, and its ToString gives "[deleted]" for reports.
        /// </summary>
        public static readonly object DeletedNodeValue = new DeletedNodeObject();

        private class DeletedNodeObject
        {
            public override string ToString() => "[deleted]";
        }

        private object GetOldValue(string key)
        {
            // Any failure while reading, such as a key path that cannot be resolved, is treated as
            // "no previous value" so that setting or deleting still goes ahead.
            try
            {
                return (object)this.GetConfigValue<object>(key, null);
            }
            catch
            {
                return null;
            }
        }

        public override void SetConfigValue(string key, object value)
        {
            object oldValue = GetOldValue(key);
            base.SetConfigValue(key, value);
            // Writing the same value again is not logged, so a set of 5 over an existing 5 adds no
            // entry, while 5 over 4 adds (key, 5, 4).
            if (object.Equals(oldValue, value))
                return;
            AppliedChanges.Add((key, value, oldValue));
        }

        public override void DeleteConfigValue(string key)
        {
            object oldValue = this.GetOldValue(key);
            base.DeleteConfigValue(key);
            // A missing key, or one whose read failed, is not logged as a deletion.
            if (oldValue == null)
                return;
            this.AppliedChanges.Add((key, DeletedNodeValue, oldValue));
        }

        public static BelroDorConfigFileWriter AddCredentialsToUserConfig(
          BelroDorProduct product,
          string projectUrl,
          string userNameOrPat,
          IO.IFileSystem fileSystem,
          Action<Exception> onError)
        {
            try
            {
                // The user-level file is always handled in user-specific mode, so a new one gets
                // the user schema and no compatibilityVersion.
                BelroDorConfigFileWriter writer = LoadOrCreate(BelroDorConfigurationLoader.UserConfigFilePath, product, fileSystem, null, true);
                writer.SetConfigValue("knownRemotes[]/projectUrl", projectUrl);
                // This path addresses knownRemotes[^1], so it must run after the call that writes
                // knownRemotes[]; swapping them would target a different entry.
                writer.SetConfigValue("knownRemotes[^1]/user", userNameOrPat);
                writer.Save();
                return writer;
            }
            catch (Exception ex)
            {
                // Errors from loading, setting or saving all go to onError, and null signals the
                // failure to the caller.
                onError(ex);
                return null;
            }
        }
    }
}
