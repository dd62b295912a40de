/*
 * Holds configuration sections for Jira, remote servers, plugins, push, re-link, remote scope and
 * Reqnroll, and the JSON reader and writer for the whole configuration. The deserializer fills an
 * existing BelroDorConfiguration through Newtonsoft.Json's PopulateObject, with camelCase names,
 * enums as strings and an optional strict mode. After loading, each section's CheckConfiguration
 * validates its own settings and throws BelroDorConfigurationException with a ConfigErrorCode on
 * the first rule that fails. Formatting and serialization can mask user, password and Zephyr Scale
 * token values before the JSON is shown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace BelroDor.Configuration
{
    public class JiraConfiguration
    {
        public JiraTcmSolution TcmSolution { get; set; }

        public JiraProduct JiraProduct { get; set; }

        public JiraIssueOrFieldReference TestCaseIssueType { get; set; }

        public JiraCustomStepsFieldConfiguration CustomStepsField { get; set; }

        public string TestsLinkName { get; set; }

        public string RelatedLinkName { get; set; }

        public string ZephyrScaleAccessToken { get; set; }
        
        public void CheckConfiguration()
        {
            // Undefined is rejected before the switch, so the default branch below only catches
            // values outside the listed enum members.
            if (TcmSolution == JiraTcmSolution.Undefined)
                throw new BelroDorConfigurationException(ConfigErrorCode.JiraInvalidTcmSolution, "The 'tcmSolution' setting must be specified for 'jira' configuration.");

            switch (TcmSolution)
            {
                // Only the customization solution needs extra settings: the steps field and the
                // test case issue type must both be present, and each runs its own nested check.
                case JiraTcmSolution.JiraTcmCustomization:
                    if (CustomStepsField == null)
                        throw new BelroDorConfigurationException(ConfigErrorCode.CustomStepsFieldNotSpecified, $"The 'customStepsField' setting must be specified for 'jira' when 'tcmSolution' is set to '{TcmSolution}'.");

                    CustomStepsField.CheckConfiguration();

                    if (TestCaseIssueType == null)
                        throw new BelroDorConfigurationException(ConfigErrorCode.JiraTestCaseIssueTypeNotSpecified, "The 'testCaseIssueType' setting must be specified for 'jira' configuration.");

                    // The path string is passed on, presumably so errors raised by the nested
                    // check can name where the setting sits.
                    TestCaseIssueType.CheckConfiguration("jira/testCaseIssueType");
                    break;

                case JiraTcmSolution.ZephyrScale:
                case JiraTcmSolution.ZephyrSquad:
                case JiraTcmSolution.Xray:
                case JiraTcmSolution.Ignore:
                    // nothing to checks
                    break;

                default:
                    throw new BelroDorConfigurationException(ConfigErrorCode.JiraInvalidTcmSolution, $"Invalid 'tcmSolution' value: {TcmSolution}.");
            }
        }
    }

    public class JsonNetConfigDeserializer : IConfigDeserializer
    {
        /// <summary>
        /// Accepts version numbers written without a minor part. It is added only to the
        /// deserializer settings, so writing is never needed and throws.
        /// </summary>
        private class CompatibilityVersionReader : Newtonsoft.Json.JsonConverter<Version>
        {
            /// <inheritdoc />
            public override void WriteJson(Newtonsoft.Json.JsonWriter writer, Version value, Newtonsoft.Json.JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }

            /// <inheritdoc />
            public override Version ReadJson(Newtonsoft.Json.JsonReader reader, Type objectType, Version existingValue, bool hasExistingValue, Newtonsoft.Json.JsonSerializer serializer)
            {
                // A JSON null, a non-string token or an empty string leaves the version as null
                // instead of failing.
                if (!(reader.Value is string stringValue) || String.IsNullOrEmpty(stringValue))
                    return null;

                // System.Version needs at least major and minor parts, so "3" becomes "3.0" before
                // parsing, while "3.1" is parsed as given.
                if (!stringValue.Contains("."))
                    stringValue += ".0";

                return new Version(stringValue);
            }
        }

        public void DeserializeTo(string jsonString, BelroDorConfiguration configuration, bool strictValidation)
        {
            // PopulateObject writes into the existing instance, so properties absent from the JSON
            // keep whatever values the configuration already holds.
            Newtonsoft.Json.JsonConvert.PopulateObject(jsonString, configuration, GetJsonDeserializerSettings(strictValidation));
        }
        
        public string GetFormattedJson(string jsonString, bool maskSensitiveData)
        {
            string formattedJson;
            // Parsing into a JToken and printing it again gives uniform indentation; any parse
            // failure returns the raw input instead, and masking still applies to it.
            try
            {
                using var jsonReader = new Newtonsoft.Json.JsonTextReader(new StringReader(jsonString));
                var jToken = Newtonsoft.Json.Linq.JToken.Load(jsonReader);
                formattedJson = jToken.ToString(Newtonsoft.Json.Formatting.Indented);
            }
            catch (Exception)
            {
                //Fallback to raw string in case of formatting error
                formattedJson = jsonString;
            }

            return maskSensitiveData ? MaskSensitiveData(formattedJson) : formattedJson;
        }

        private static string MaskSensitiveData(string jsonString)
        {
            // Matches a quoted key named exactly user, password or zephyrScaleAccessToken, then a
            // colon and a quoted value, and keeps the quotes around "****". For example
            // "password": "abc" becomes "password": "****". The lazy value group stops at the
            // first following quote, and keys such as "userName" do not match because a quote must
            // follow the key name.
            return Regex.Replace(jsonString, @"(?<before>[""'](user|password|zephyrScaleAccessToken)[""']\s*\:\s*[""'])(?<value>.*?)(?<after>[""'])",
                m => m.Groups["before"].Value + "****" + m.Groups["after"].Value);
        }
        
        private static Newtonsoft.Json.JsonSerializerSettings GetJsonCommonSerializerSettings()
        {
            var serializerSettings = new Newtonsoft.Json.JsonSerializerSettings();
            // Property names map to camelCase, but dictionary keys such as plugin parameter names
            // are left exactly as written.
            var resolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver();
            resolver.NamingStrategy.ProcessDictionaryKeys = false;
            serializerSettings.ContractResolver = resolver;
            serializerSettings.Converters = new List<Newtonsoft.Json.JsonConverter>
            {
                new Newtonsoft.Json.Converters.StringEnumConverter
                {
                    // Enums are read and written as camelCase strings, so a value like ZephyrScale
                    // appears as "zephyrScale".
                    NamingStrategy = new Newtonsoft.Json.Serialization.CamelCaseNamingStrategy()
                }
            };
            return serializerSettings;
        }

        private static Newtonsoft.Json.JsonSerializerSettings GetJsonSerializerSettings(bool indented)
        {
            var serializerSettings = GetJsonCommonSerializerSettings();
            serializerSettings.Formatting = indented ? Newtonsoft.Json.Formatting.Indented : Newtonsoft.Json.Formatting.None;
            // Null properties are left out of written JSON, which keeps the printed configuration
            // short.
            serializerSettings.NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore;

            return serializerSettings;
        }

        private static Newtonsoft.Json.JsonSerializerSettings GetJsonDeserializerSettings(bool strictValidation)
        {
            var serializerSettings = GetJsonCommonSerializerSettings();
            // Explicit nulls are applied while reading, so a JSON null overwrites a value already
            // set on the populated object.
            serializerSettings.NullValueHandling = Newtonsoft.Json.NullValueHandling.Include;
            serializerSettings.Converters.Add(new CompatibilityVersionReader());

            if (strictValidation)
            {
                // Strict mode fails on content after the root value and on properties that match
                // no configuration member.
                serializerSettings.CheckAdditionalContent = true;
                serializerSettings.MissingMemberHandling = Newtonsoft.Json.MissingMemberHandling.Error;
                serializerSettings.Error = (_, args) =>
                {
                    // Errors whose path contains "$schema" are marked handled, so a schema
                    // reference in the file is tolerated in strict mode; every other error still
                    // throws.
                    if (args.ErrorContext.Path.Contains("$schema"))
                        args.ErrorContext.Handled = true;
                };
            }

            return serializerSettings;
        }

        public static string GetConfigurationString(BelroDorConfiguration configuration, bool maskSensitiveData)
        {
            // Writes the configuration as indented JSON with nulls omitted, then masks it the same
            // way as formatted input when asked.
            var jsonString = Newtonsoft.Json.JsonConvert.SerializeObject(configuration, GetJsonSerializerSettings(true));
            return maskSensitiveData ? MaskSensitiveData(jsonString) : jsonString;
        }
    }

    public class KnownRemoteConfiguration
    {
        public string ProjectUrl { get; set; }

        public string ServerUrl { get; set; }

        public string Project { get; set; }

        public string AuthenticationMethod { get; set; }

        public string User { get; set; }

        public string Password { get; set; }

        public string TenantId { get; set; }

        public string AuthenticationCertificateThumbprint { get; set; }

        public System.Net.SecurityProtocolType? SecurityProtocol { get; set; }

        public string IgnoreCertificateErrorsForThumbprint { get; set; }

        /// <summary>
        /// True when either value is set, even to an empty string, because only null counts as
        /// absent.
        /// </summary>
        public bool AreCredentialsSpecified => User != null || Password != null;

        public virtual void CheckConfiguration(List<ConfigurationWarning> warnings)
        {
            bool hasProjectUrl = !string.IsNullOrWhiteSpace(ProjectUrl);
            bool hasServerUrl = !string.IsNullOrWhiteSpace(ServerUrl);
            bool hasProject = !string.IsNullOrWhiteSpace(Project);

            // Valid layouts are 'projectUrl' alone or 'serverUrl' with 'project'. The checks run
            // in order, so 'serverUrl' without 'project' fails on the second check, and an empty
            // section fails on the last.
            if (hasProjectUrl && (hasServerUrl || hasProject))
                throw new BelroDorConfigurationException(ConfigErrorCode.RemoteBothProjectUrlAndServerUrlSpecified, "Either 'projectUrl' or 'serverUrl'+'project' has to be specified, but you cannot specify both.");

            if (hasServerUrl && !hasProject)
                throw new BelroDorConfigurationException(ConfigErrorCode.RemoteBothProjectMissing, "If 'serverUrl' is specified, you must specify 'project' as well.");

            if (!hasServerUrl && hasProject)
                throw new BelroDorConfigurationException(ConfigErrorCode.RemoteServerUrlMissing, "If 'project' is specified, you must specify 'serverUrl' as well.");

            if (!hasProjectUrl && !hasServerUrl)
                throw new BelroDorConfigurationException(ConfigErrorCode.RemoteProjectUrlMissing, "'projectUrl' must be specified for 'remote' configuration unless both 'serverUrl' and 'project' is specified.");
        }

        public string GetCombinedProjectUrl()
        {
            // ProjectUrl wins when set. Otherwise trailing slashes are trimmed from ServerUrl and
            // the project is appended, so "server/" with "Proj" gives "server/Proj"; a missing
            // project yields a placeholder, and no server gives null.
            return ProjectUrl ??
                   (ServerUrl != null
                       ? ServerUrl.TrimEnd('/') + "/" + (Project ?? "<missing-project>")
                       : null);
        }
    }

    public class PluginConfiguration
    {
        public string PackageId { get; set; }
        public string PackageVersion { get; set; }
        public string PackageSource { get; set; }
        public string AssemblyPath { get; set; }

        private string _resolvedAssemblyPath = null;
        /// <summary>
        /// Reads back AssemblyPath until a resolved path has been assigned.
        /// </summary>
        public string ResolvedAssemblyPath { get => _resolvedAssemblyPath ?? AssemblyPath; set => _resolvedAssemblyPath = value; }

        public Dictionary<string, object> Parameters { get; set; } = new Dictionary<string, object>();
        public string ResolvedCompatibilityWarning { get; set; } = null;

        private void FixEmptyContainers()
        {
            // A JSON null for 'parameters' would replace the default dictionary, so it is restored
            // to an empty one before use.
            Parameters ??= new Dictionary<string, object>();
        }

        public void CheckConfiguration(BelroDorConfigurationLoader.IFileSystemActions fileSystemActions)
        {
            FixEmptyContainers();

            // Exactly one of 'assemblyPath' and 'packageId' must be given; a package also needs a
            // version.
            if (string.IsNullOrWhiteSpace(AssemblyPath) && string.IsNullOrWhiteSpace(PackageId))
                throw new BelroDorConfigurationException(ConfigErrorCode.PluginAssemblyPathOrPackageIdMissing, "'assemblyPath' or 'packageId' must be specified for 'plugins' configuration.");

            if (!string.IsNullOrWhiteSpace(AssemblyPath) && !string.IsNullOrWhiteSpace(PackageId))
                throw new BelroDorConfigurationException(ConfigErrorCode.PluginBothAssemblyPathAndPackageIdSpecified, "Either 'assemblyPath' or 'packageId' must be specified for 'plugins' configuration, but you cannot specify both.");

            if (!string.IsNullOrWhiteSpace(PackageId) && string.IsNullOrWhiteSpace(PackageVersion))
                throw new BelroDorConfigurationException(ConfigErrorCode.PluginPackageVersionMissing, "If 'packageId' is specified, 'packageVersion' must be specified as well for 'plugins' configuration.");

            // Only local package sources are checked for existence; network paths are skipped.
            if (!string.IsNullOrWhiteSpace(PackageSource) && !BelroDorConfigurationLoader.IsNetworkPath(PackageSource))
                BelroDorConfigurationLoader.CheckPathExists(fileSystemActions, PackageSource, "toolSettings/plugins[]/packageSource", true);
        }

        public override string ToString()
        {
            // Shows "Id vVersion" for packages, else the assembly path, or an empty string when
            // neither is set.
            return !string.IsNullOrWhiteSpace(PackageId) ? $"{PackageId} v{PackageVersion}" : AssemblyPath ?? "";
        }
    }

    public class PushConfiguration
    {
        /// <summary>
        /// Defaults apply unless the loaded JSON sets these values.
        /// </summary>
        public ConflictResolutionMethod ConflictResolution { get; set; } = ConflictResolutionMethod.Overwrite;

        public ConflictResolutionMethod ConfigurationConflictResolution { get; set; } = ConflictResolutionMethod.OverwriteWithWarning;

        public void CheckConfiguration()
        {
        }
    }

    public class ReLinkConfiguration
    {
        public int? CloneOpId { get; set; }

        public string WorkItemClonesFile { get; set; }

        public void CheckConfiguration()
        {
        }
    }

    public class RemoteScopeConfiguration
    {
        public string Type { get; set; } = "Unspecified";

        public TestSuiteConfiguration TestSuite { get; set; }

        public bool IsType(string type)
        {
            // The argument is the receiver of Equals, so a null Type gives false instead of
            // throwing; comparison ignores case, so "testSuite" matches "TestSuite".
            return type.Equals(Type, StringComparison.InvariantCultureIgnoreCase);
        }
        
        public void SetDefaults(Version compatibilityVersion)
        {
            // Turns the initial placeholder into "None", so a scope left unset after loading means
            // no remote scope.
            if (IsType("Unspecified"))
                Type = "None";
        }

        public void CheckConfiguration()
        {
            // An explicit empty type is rejected, while the "None" type turns the scope off.
            if (string.IsNullOrEmpty(Type))
                throw new BelroDorConfigurationException(ConfigErrorCode.RemoteScopeTypeMissing, "The 'type' setting of 'remote/scope' cannot be set to an empty value. Use 'none' to disable remote scope.");

            // A suite is allowed only with the testSuite type and is required with it.
            if (TestSuite != null && !IsType("TestSuite"))
                throw new BelroDorConfigurationException(ConfigErrorCode.RemoteScopeSuiteSpecifiedForOtherScope, "The 'testSuite' setting of 'remote/scope' can only be specified if 'type' is set to 'testSuite'.");

            if (IsType("TestSuite"))
            {
                if (TestSuite == null)
                    throw new BelroDorConfigurationException(ConfigErrorCode.RemoteScopeSuiteNotSpecified, "The 'testSuite' setting of 'remote/scope' must be specified if 'type' is set to 'testSuite'.");

                // Suites used as a remote scope get the plain test suite check.
                TestSuite.CheckConfiguration();
            }
        }
    }

    public class ReqnrollConfiguration
    {
        public const string DefaultScenarioOutlineAutomationWrappersMode = "IterateThroughExamples";

        public string ScenarioOutlineAutomationWrappers { get; set; } = DefaultScenarioOutlineAutomationWrappersMode;

        public const string DefaultWrapperMethodPrefix = "_BelroDorWrapper_";
        public string WrapperMethodPrefix { get; set; } = DefaultWrapperMethodPrefix;

        public const string DefaultWrapperMethodCategory = "BelroDorWrapper";
        public string WrapperMethodCategory { get; set; } = DefaultWrapperMethodCategory;

        public void CheckConfiguration()
        {
        }
    }

    public class BelroDorConfigurationException : Exception, Utils.IExceptionWithErrorCode
    {
        /// <summary>
        /// Exposes the configuration code through the shared error-code interface by casting the
        /// enum value.
        /// </summary>
        Utils.ErrorCode Utils.IExceptionWithErrorCode.ErrorCode => (Utils.ErrorCode)ErrorCode;
        public ConfigErrorCode ErrorCode { get; }

        public BelroDorConfigurationException(ConfigErrorCode errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public BelroDorConfigurationException(ConfigErrorCode errorCode, string message, Exception innerException) : base(message, innerException)
        {
            ErrorCode = errorCode;
        }

        /// <summary>
        /// Constructors without a code report GeneralConfigurationError.
        /// </summary>
        public BelroDorConfigurationException(string message) : this(message, null) { }

        public BelroDorConfigurationException(string message, Exception innerException) : this(ConfigErrorCode.GeneralConfigurationError, message, innerException) { }
    }
}
