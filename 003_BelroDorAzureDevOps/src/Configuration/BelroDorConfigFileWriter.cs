/*
 * Creates and opens the JSON configuration file on top of WritableJsonFile. Create writes a
 * starter document with a schema reference, a compatibility version (left out for user-specific
 * files) and a comment block. Load reads an existing file, and LoadOrCreate chooses between the
 * two by checking the disk. Every value set later through SetConfigValue is also appended to
 * AppliedChanges, so callers can list what they changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BelroDor.AzureDevOps;
using BelroDor.AzureDevOps.Utils;

namespace BelroDor.AzureDevOps.Configuration
{
    public class BelroDorConfigFileWriter : WritableJsonFile
    {
        /// <summary>
        /// Grows by one entry per SetConfigValue call, in call order; setting the same key twice
        /// gives two entries.
        /// </summary>
        public List<KeyValuePair<string, object>> AppliedChanges { get; } =  new List<KeyValuePair<string, object>>();

        private BelroDorConfigFileWriter(IWritableTextFile writableTextFile) : base(writableTextFile)
        {
        }

        private static string GetCompatibilityVersion()
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            return $"{version.Major}.{version.Minor}";
        }

        public static BelroDorConfigFileWriter Create(string filePath, BelroDorProduct product, IWritableTextFile writableTextFile = null, bool userSpecificConfiguration = false)
        {
            var fileWriter = new BelroDorConfigFileWriter(writableTextFile);
            fileWriter.New(filePath);
            // For user-specific files this is an empty string, so the document holds only the
            // schema line and the comment block.
            var compatibilityVersionLine = userSpecificConfiguration ? "" : $@"  ""compatibilityVersion"": ""{GetCompatibilityVersion()}""{Environment.NewLine}";
            var schemaUrl = GetSchemaUrl(product, userSpecificConfiguration);
            var content = "{\r\n  \"$schema\": \"" + schemaUrl + "\",\r\n" + compatibilityVersionLine +
                          "  //\r\n  // See configuration options and samples at https://links.example/belrodor-config.\r\n  //\r\n}";
            fileWriter.FileContent = content;
            return fileWriter;
        }

        /// <summary>
        /// The user-specific check runs first, so such files always get the Azure DevOps schema and
        /// never reach the NotSupportedException for other products.
        /// </summary>
        private static string GetSchemaUrl(BelroDorProduct product, bool userSpecificConfiguration)
        {
            if (userSpecificConfiguration)
            {
                return "https://schemas.example/belrodor4azuredevops-config-latest.json";
            }

            switch (product)
            {
                case BelroDorProduct.AzureDevOps:
                    return "https://schemas.example/belrodor4azuredevops-config-latest.json";
                case BelroDorProduct.Jira:
                    return "https://schemas.example/belrodor4jira-config-latest.json";
                default:
                    throw new NotSupportedException();
            }
        }

        public static BelroDorConfigFileWriter Load(string filePath, IWritableTextFile writableTextFile = null)
        {
            var fileWriter = new BelroDorConfigFileWriter(writableTextFile);
            ((IWritableTextFile)fileWriter).Load(filePath);
            return fileWriter;
        }

        /// <summary>
        /// The choice rests on File.Exists against the real disk, even when a custom
        /// IWritableTextFile is passed.
        /// </summary>
        public static BelroDorConfigFileWriter LoadOrCreate(string filePath, BelroDorProduct product, IWritableTextFile writableTextFile = null, bool userSpecificConfiguration = false)
        {
            if (File.Exists(filePath))
                return Load(filePath, writableTextFile);
            else
                return Create(filePath, product, writableTextFile, userSpecificConfiguration);
        }

        /// <summary>
        /// The change is recorded only after the base call returns, so a throwing set leaves
        /// AppliedChanges untouched.
        /// </summary>
        public override void SetConfigValue(string key, object value)
        {
            base.SetConfigValue(key, value);
            AppliedChanges.Add(new KeyValuePair<string, object>(key, value));
        }
    }
}
