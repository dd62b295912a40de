/*
 * Replaces brace-delimited placeholders in field values with text from a context: an artifact
 * sync, a test run, a test result, the settings or a caller-supplied map. It also handles
 * environment variables and a newline token. Each context kind has a lazily built map from full
 * placeholder text to a function. A regex built from that map's keys finds tokens, and
 * ResolvePlaceholders calls the matching function for each one. Named IFieldValueLoader instances
 * can then convert a single token or the whole value. The loader dictionary is also lazy, so the
 * container is only queried the first time a loader is actually needed.
 */
using BoDi;
using BelroDor.Parsing;
using BelroDor.PublishTestResults;
using BelroDor.Synchronization;
using BelroDor.Tracing;
using BelroDor.Utils;
using BelroDor.Integration.FieldUpdaters.ValueLoaders;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace BelroDor.Integration.FieldUpdaters
{
    public class ValuePlaceholderResolver : IValuePlaceholderResolver
    {
        #region Placeholder names

        /// <summary>
        /// "{br}" is replaced by the newline string passed to ResolvePlaceholders, or by
        /// Environment.NewLine if none is passed.
        /// </summary>
        internal const string NewLinePlaceholderName = "br";

        /// <summary>
        /// Evaluates to "{br}": in this constant interpolated string the doubled braces are literal
        /// braces around the name.
        /// </summary>
        internal const string NewLinePlaceholder = $"{{{NewLinePlaceholderName}}}";

        internal const string RemoteProjectUrlPlaceholder = "{remote-project-url}";
        internal const string RemoteProjectNamePlaceholder = "{remote-project-name}";
        internal const string RemoteServerUrlPlaceholder = "{remote-server-url}";

        internal const string TestCaseIdPlaceholder = "{test-case-id}";
        internal const string LocalTestCaseContainerNamePlaceholder = "{local-test-case-container-name}";
        internal const string LocalTestCaseContainerDescriptionPlaceholder = "{local-test-case-container-description}";
        internal const string LocalTestCaseContainerSourcePlaceholder = "{local-test-case-container-source}";
        internal const string LocalTestCaseRuleNamePlaceholder = "{local-test-case-rule-name}";
        internal const string LocalTestCaseNamePlaceholder = "{local-test-case-name}";
        internal const string LocalTestCaseDescriptionPlaceholder = "{local-test-case-description}";
        internal const string LocalTestCaseSourcePlaceholder = "{local-test-case-source}";
        internal const string LocalTestCaseContainerSourceFilePathPlaceholder = "{local-test-case-container-source-file-path}";
        internal const string LocalTestCaseContainerSourceFileNamePlaceholder = "{local-test-case-container-source-file-name}";
        internal const string LocalTestCaseContainerSourceFileFolderPlaceholder = "{local-test-case-container-source-file-folder}";

        internal const string FeatureNamePlaceholder = "{feature-name}";
        internal const string FeatureDescriptionPlaceholder = "{feature-description}";
        internal const string FeatureSourcePlaceholder = "{feature-source}";

        internal const string RuleNamePlaceholder = "{rule-name}";

        internal const string ScenarioNamePlaceholder = "{scenario-name}";
        internal const string ScenarioDescriptionPlaceholder = "{scenario-description}";
        internal const string ScenarioSourcePlaceholder = "{scenario-source}";

        internal const string FeatureFilePathPlaceholder = "{feature-file-path}";
        internal const string FeatureFileNamePlaceholder = "{feature-file-name}";
        internal const string FeatureFileFolderPlaceholder = "{feature-file-folder}";
        internal const string RequirementNamePlaceholder = "{requirement-name}";
        internal const string RequirementDescriptionPlaceholder = "{requirement-description}";
        internal const string RequirementAcceptanceCriteriaPlaceholder = "{requirement-acceptance-criteria}";
        internal const string RequirementSourcePlaceholder = "{requirement-source}";

        internal const string TestRunIdPlaceholder = "{testrun-id}";
        internal const string TestRunUrlPlaceholder = "{testrun-url}";

        /// <summary>
        /// Optional ":Name" suffix that captures a word-character loader name in the group
        /// "loader"; CreateRegex writes the same pattern inline.
        /// </summary>
        internal const string LOADER_REGEX = @"(\:(?<loader>\w+))?";
        #endregion

        /// <summary>
        /// Keys are full placeholder texts with braces. Each function gets the context and the
        /// matched name without braces; every function defined here ignores the name.
        /// </summary>
        private readonly Lazy<Dictionary<string, Func<IArtifactSyncContext, string, string>>> _testCaseReplaces;
        /// <summary>
        /// Only the test case regex is cached; the other Resolve methods rebuild their regex on
        /// every call.
        /// </summary>
        private readonly Lazy<Regex> _testCaseReplaceRegex;
        private readonly Lazy<Dictionary<string, Func<ITestRunContext, string, string>>> _testRunReplaces;
        private readonly Lazy<Dictionary<string, Func<ITestResultContext, string, string>>> _testResultReplaces;
        private readonly Lazy<Dictionary<string, Func<IBelroDorSettings, string, string>>> _genericReplaces;
        /// <summary>
        /// Loader lookup by registration name; filled only when a token or value actually asks for
        /// a loader.
        /// </summary>
        private readonly Lazy<IDictionary<string, IFieldValueLoader>> _fieldValueLoaders;
        private readonly IBelroDorTracer _tracer;

        /// <summary>
        /// A null dictionary becomes an empty one, so every loader lookup misses and values come
        /// back unconverted.
        /// </summary>
        internal ValuePlaceholderResolver(IBelroDorTracer tracer, IDictionary<string, IFieldValueLoader> fieldValueLoaders = null) : this(
                () => { return fieldValueLoaders ?? new Dictionary<string, IFieldValueLoader>(); },
                tracer
            )
        { }

        /// <summary>
        /// The method group is passed as the factory, so the container is not asked for loaders at
        /// construction time.
        /// </summary>
        public ValuePlaceholderResolver(IObjectContainer container, IBelroDorTracer tracer) : this(
            container.Resolve<IDictionary<string, IFieldValueLoader>>,
            tracer
        )
        { }

        private ValuePlaceholderResolver(
            Func<IDictionary<string, IFieldValueLoader>> fieldValueLoaders,
            IBelroDorTracer tracer
        )
        {
            // The tracer is stored before the null check, and a null factory throws
            // ArgumentNullException.
            _tracer = tracer;
            if (fieldValueLoaders == null)
                throw new ArgumentNullException(nameof(fieldValueLoaders));
            _fieldValueLoaders = new Lazy<IDictionary<string, IFieldValueLoader>>(fieldValueLoaders);
            // Remote settings fall back to the placeholder text itself, so an unset setting leaves
            // its token visible in the output. Every other entry falls back to an empty string.
            // CreateReplaces then adds the alias keys.
            _testCaseReplaces = new Lazy<Dictionary<string, Func<IArtifactSyncContext, string, string>>>(
                () => CreateReplaces(
                    new Dictionary<string, Func<IArtifactSyncContext, string, string>>
                    {
                        [TestCaseIdPlaceholder] = (ctx, _) => ctx.LocalArtifact.IdLink?.Id?.ToString() ?? "",
                        [LocalTestCaseContainerNamePlaceholder] = (ctx, _) => ctx.SourceDocument.Name?.Trim() ?? "",
                        [LocalTestCaseContainerDescriptionPlaceholder] = (ctx, _) => (ctx.SourceDocument.Description ?? "").RemoveIndentation(),
                        [LocalTestCaseContainerSourcePlaceholder] = (ctx, _) => GetLocalTestCaseContainerSource(ctx),

                        [LocalTestCaseNamePlaceholder] = (ctx, _) => ctx.LocalArtifact.Name?.Trim() ?? "",
                        [LocalTestCaseDescriptionPlaceholder] = (ctx, _) => (ctx.LocalArtifact.Description ?? "").RemoveIndentation(),
                        [LocalTestCaseSourcePlaceholder] = (ctx, _) => GetLocalArtifactSource(ctx),
                        [LocalTestCaseRuleNamePlaceholder] = (ctx, _) => LocalTestCaseRuleName(ctx),
                        [LocalTestCaseContainerSourceFilePathPlaceholder] = (ctx, _) => ctx.SourceDocument.Path.Path.Sanitise() ?? "",
                        [LocalTestCaseContainerSourceFileNamePlaceholder] = (ctx, _) => ctx.SourceDocument.Path.Filename.Sanitise() ?? "",
                        [LocalTestCaseContainerSourceFileFolderPlaceholder] = (ctx, _) => ctx.SourceDocument.Path.Folder.Sanitise() ?? "",

                        [RemoteProjectUrlPlaceholder] = (ctx, _) => ctx.CommandContext.Settings.RemoteProjectUrl ?? RemoteProjectUrlPlaceholder,
                        [RemoteProjectNamePlaceholder] = (ctx, _) => ctx.CommandContext.Settings.RemoteProjectName ?? RemoteProjectNamePlaceholder,
                        [RemoteServerUrlPlaceholder] = (ctx, _) => ctx.CommandContext.Settings.RemoteServerUrl ?? RemoteServerUrlPlaceholder,

                        [RequirementAcceptanceCriteriaPlaceholder] = (ctx, _) => GetAcceptanceCriteriaMarkdown(ctx.LocalArtifact as ILocalRequirement),
                    }
                )
            );
            // Offers only the remote settings and the run's id and URL; test case placeholders are
            // not matched here and stay as written.
            _testRunReplaces = new Lazy<Dictionary<string, Func<ITestRunContext, string, string>>>(
                () => new Dictionary<string, Func<ITestRunContext, string, string>>()
                {
                    [RemoteProjectUrlPlaceholder] = (ctx, _) => ctx.PublishTestResultContext.CommandContext.Settings.RemoteProjectUrl ?? RemoteProjectUrlPlaceholder,
                    [RemoteProjectNamePlaceholder] = (ctx, _) => ctx.PublishTestResultContext.CommandContext.Settings.RemoteProjectName ?? RemoteProjectNamePlaceholder,
                    [RemoteServerUrlPlaceholder] = (ctx, _) => ctx.PublishTestResultContext.CommandContext.Settings.RemoteServerUrl ?? RemoteServerUrlPlaceholder,

                    [TestRunIdPlaceholder] = (ctx, _) => ctx.TestRunId ?? "",
                    [TestRunUrlPlaceholder] = (ctx, _) => ctx.TestRunUrl ?? ""
                }
            );
            // The test case id comes from the result's local test case, and the run id and URL
            // come from the run context linked to the result.
            _testResultReplaces = new Lazy<Dictionary<string, Func<ITestResultContext, string, string>>>(
                () => new Dictionary<string, Func<ITestResultContext, string, string>>()
                {
                    [TestCaseIdPlaceholder] = (ctx, _) => ctx.TestCaseResultDetails.LocalTestCase.IdLink?.Id?.ToString() ?? "",

                    [RemoteProjectUrlPlaceholder] = (ctx, _) => ctx.PublishTestResultContext.CommandContext.Settings.RemoteProjectUrl ?? RemoteProjectUrlPlaceholder,
                    [RemoteProjectNamePlaceholder] = (ctx, _) => ctx.PublishTestResultContext.CommandContext.Settings.RemoteProjectName ?? RemoteProjectNamePlaceholder,
                    [RemoteServerUrlPlaceholder] = (ctx, _) => ctx.PublishTestResultContext.CommandContext.Settings.RemoteServerUrl ?? RemoteServerUrlPlaceholder,

                    [TestRunIdPlaceholder] = (ctx, _) => ctx.TestRunContext.TestRunId ?? "",
                    [TestRunUrlPlaceholder] = (ctx, _) => ctx.TestRunContext.TestRunUrl ?? ""
                }
            );
            // Only the three remote settings are offered, read directly from the settings object.
            _genericReplaces = new Lazy<Dictionary<string, Func<IBelroDorSettings, string, string>>>(
                () => new Dictionary<string, Func<IBelroDorSettings, string, string>>()
                {
                    [RemoteProjectUrlPlaceholder] = (ctx, _) => ctx.RemoteProjectUrl ?? RemoteProjectUrlPlaceholder,
                    [RemoteProjectNamePlaceholder] = (ctx, _) => ctx.RemoteProjectName ?? RemoteProjectNamePlaceholder,
                    [RemoteServerUrlPlaceholder] = (ctx, _) => ctx.RemoteServerUrl ?? RemoteServerUrlPlaceholder,
                }
            );

            // Depends on the aliases that CreateReplaces adds, and the first use of this regex
            // forces the test case map to be built.
            _testCaseReplaceRegex = new Lazy<Regex>(() => CreateRegex(_testCaseReplaces.Value));
        }

        /// <summary>
        /// Each alias shares the same delegate as its core entry. The indexer throws
        /// KeyNotFoundException if a core key is absent, and Add throws ArgumentException if an
        /// alias key already exists. The same dictionary is changed and returned.
        /// </summary>
        private Dictionary<string, Func<IArtifactSyncContext, string, string>> CreateReplaces(Dictionary<string, Func<IArtifactSyncContext, string, string>> coreReplaces)
        {
            //Add support for feature-name, feature-description and feature-source as user friendly aliases
            coreReplaces.Add(FeatureNamePlaceholder, coreReplaces[LocalTestCaseContainerNamePlaceholder]);
            coreReplaces.Add(FeatureDescriptionPlaceholder, coreReplaces[LocalTestCaseContainerDescriptionPlaceholder]);
            coreReplaces.Add(FeatureSourcePlaceholder, coreReplaces[LocalTestCaseContainerSourcePlaceholder]);

            // "{rule-name}" gives the tested rule's name for test cases and "" for other
            // artifacts.
            coreReplaces.Add(RuleNamePlaceholder, coreReplaces[LocalTestCaseRuleNamePlaceholder]);

            //Add support for scenario-name, scenario-description and scenario-source as user friendly aliases
            coreReplaces.Add(ScenarioNamePlaceholder, coreReplaces[LocalTestCaseNamePlaceholder]);
            coreReplaces.Add(ScenarioDescriptionPlaceholder, coreReplaces[LocalTestCaseDescriptionPlaceholder]);
            coreReplaces.Add(ScenarioSourcePlaceholder, coreReplaces[LocalTestCaseSourcePlaceholder]);

            //Add support for requirement-name, requirement-description and requirement-source as user friendly aliases
            coreReplaces.Add(RequirementNamePlaceholder, coreReplaces[LocalTestCaseNamePlaceholder]);
            // These use the same delegates as the scenario aliases, so "{requirement-name}" and
            // "{scenario-name}" give the same text for a given artifact.
            coreReplaces.Add(RequirementDescriptionPlaceholder, coreReplaces[LocalTestCaseDescriptionPlaceholder]);
            coreReplaces.Add(RequirementSourcePlaceholder, coreReplaces[LocalTestCaseSourcePlaceholder]);


            //Add support for feature-file-path, feature-file-name, feature-file-folder as user friendly aliases
            coreReplaces.Add(FeatureFilePathPlaceholder, coreReplaces[LocalTestCaseContainerSourceFilePathPlaceholder]);
            coreReplaces.Add(FeatureFileNamePlaceholder, coreReplaces[LocalTestCaseContainerSourceFileNamePlaceholder]);
            coreReplaces.Add(FeatureFileFolderPlaceholder, coreReplaces[LocalTestCaseContainerSourceFileFolderPlaceholder]);

            return coreReplaces;
        }

        /// <summary>
        /// Strips braces from both ends and escapes the rest, e.g. "{feature-name}" becomes
        /// "feature-name", ready to sit inside the alternation.
        /// </summary>
        private static string GetPlaceHolderRegex(string placeholder)
        {
            return Regex.Escape(placeholder.Trim('}', '{'));
        }

        private Regex CreateRegex<TContext>(Dictionary<string, Func<TContext, string, string>> replaces)
        {
            var placeHolders = replaces.Keys.Select(GetPlaceHolderRegex);

            // Matches "{", then a name, then an optional ":Loader", then "}". The name is tried as
            // "env:VAR" first, then "br", then each key. "{feature-name:HTML}" gives name
            // "feature-name" and loader "HTML"; "{env:HOME}" gives name "env:HOME" and env "HOME".
            // Because the name must be followed by ":" or "}", backtracking still picks the right
            // key when one key is a prefix of another.
            var regex = new Regex($@"\{{(?<name>env\:(?<env>[^\}}\s]+?)|{NewLinePlaceholderName}|{string.Join("|", placeHolders)})(\:(?<loader>\w+))?\}}");

            return regex;
        }

        private object ResolvePlaceholders<TContext>(
            TContext context,
            object objectValue,
            Regex regex,
            Dictionary<string, Func<TContext, string, string>> replaces,
            string? newLine = null,
            string? defaultValueLoaderName = null)
        {
            // Non-string values, including null, are returned unchanged.
            if (objectValue is not string strValue)
                return objectValue;

            if (newLine == null)
                newLine = Environment.NewLine;

            // A single pass: substituted text is not scanned again, so a value that itself
            // contains "{feature-name}" stays literal.
            strValue = regex.Replace(strValue, match =>
            {
                var name = match.Groups["name"].Value;
                // The name is checked in this order: newline token, environment variable, then map
                // lookup with the braces added back. Only map keys get this far, so the lookup
                // finds its entry.
                var strValue = name.Equals(NewLinePlaceholderName) ? newLine : name.StartsWith("env:") ? GetEnvironmentVariable(match.Groups["env"].Value) : replaces[$"{{{name}}}"](context, name);

                // An unregistered loader name leaves the value unconverted, but the whole token,
                // ":Name" included, is still replaced. A loader result is turned back into text
                // with ToString.
                if (match.Groups["loader"].Success && _fieldValueLoaders.Value.TryGetValue(match.Groups["loader"].Value, out var loader))
                    strValue = loader.LoadValueFromString(strValue)?.ToString();
                return strValue;
            });

            // A "{!Name}" at the very start overrides the loader name passed in by the caller. It
            // is matched on the already substituted text.
            var loaderNameMatch = Regex.Match(strValue, @"^\{\!(?<loader>\w+)\}");
            if (loaderNameMatch.Success)
                defaultValueLoaderName = loaderNameMatch.Groups["loader"].Value;

            // When there is no prefix match, its length is 0, so nothing is cut off. The loader's
            // result may be a non-string object. If the named loader is not registered, the text
            // is returned as is, prefix included.
            if (!string.IsNullOrEmpty(defaultValueLoaderName) && _fieldValueLoaders.Value.TryGetValue(defaultValueLoaderName, out var defaultValueLoader))
            {
                strValue = strValue.Substring(loaderNameMatch.Length);
                return defaultValueLoader.LoadValueFromString(strValue);
            }
            else
                return strValue;
        }

        /// <summary>
        /// Returns null for an undefined variable after writing a verbose trace line.
        /// </summary>
        private string GetEnvironmentVariable(string variableName)
        {
            var resolvedValue = Environment.GetEnvironmentVariable(variableName);
            if (resolvedValue == null)
            {
                _tracer.LogVerbose($"The environment variable '{variableName}' is not defined so it was resolved to an empty value.");
            }
            return resolvedValue;
        }

        public object ResolveGenericPlaceholders(IBelroDorSettings settings, object objectValue)
        {
            // The regex here offers only the three remote-setting keys, plus env and br.
            var regex = CreateRegex(_genericReplaces.Value);
            return ResolvePlaceholders(settings, objectValue, regex, _genericReplaces.Value);
        }

        public object ResolveTestCasePlaceholders(IArtifactSyncContext artifactSyncContext, object objectValue)
        {
            // This is the only path that reuses a cached regex.
            return ResolvePlaceholders(artifactSyncContext, objectValue, _testCaseReplaceRegex.Value, _testCaseReplaces.Value);
        }

        public object ResolveTestRunPlaceholders(ITestRunContext testRunContext, object objectValue, string? defaultValueLoaderName = null)
        {
            // The defaultValueLoaderName passed in converts the whole result unless the text
            // starts with its own "{!Name}".
            var regex = CreateRegex(_testRunReplaces.Value);
            return ResolvePlaceholders(testRunContext, objectValue, regex, _testRunReplaces.Value, defaultValueLoaderName: defaultValueLoaderName);
        }

        public object ResolveTestResultPlaceholders(ITestResultContext testResultContext, object objectValue, string? defaultValueLoaderName = null)
        {
            var regex = CreateRegex(_testResultReplaces.Value);
            return ResolvePlaceholders(testResultContext, objectValue, regex, _testResultReplaces.Value, defaultValueLoaderName: defaultValueLoaderName);
        }

        public object ResolveTestResultPlaceholders(IPublishTestResultContext publishTestResultContext, object objectValue, Dictionary<string, Func<IPublishTestResultContext, string, string>> additionalReplaces, string? newLine = null)
        {
            // A null map is treated as an empty one. newLine lets the caller choose what "{br}"
            // becomes.
            var replaces = additionalReplaces ?? new Dictionary<string, Func<IPublishTestResultContext, string, string>>();
            return ResolvePlaceholders(publishTestResultContext, objectValue, CreateRegex(replaces), replaces, newLine);
        }

        public object ApplyLoader(string value, string loaderName)
        {
            // An unknown loader name returns the input unchanged. Any call forces the loader
            // dictionary to be resolved.
            if (_fieldValueLoaders.Value.TryGetValue(loaderName, out var loader))
                return loader.LoadValueFromString(value);
            else
                return value;
        }

        private string LocalTestCaseRuleName(IArtifactSyncContext artifactSyncContext)
        {
            // Only test cases carry a tested rule; any other artifact, or a case with no rule,
            // gives "".
            if (artifactSyncContext.LocalArtifact is not ILocalTestCase localTestCase)
                return "";

            return localTestCase.TestedRule?.Name ?? "";
        }

        private string GetLocalTestCaseContainerSource(IArtifactSyncContext artifactSyncContext)
        {
            // Source text of the whole containing document, or "" when it returns null.
            return artifactSyncContext.SourceDocument.GetSource() ?? "";
        }

        private string GetLocalArtifactSource(IArtifactSyncContext artifactSyncContext)
        {
            // Source of just this artifact within its document, or "" when none is returned.
            return artifactSyncContext.SourceDocument.GetLocalArtifactSource(artifactSyncContext.LocalArtifact) ?? "";
        }

        private string GetAcceptanceCriteriaMarkdown(ILocalRequirement? requirement)
        {
            // The caller's "as" cast makes non-requirement artifacts arrive as null, which yields
            // "", as do missing acceptance criteria.
            if (requirement?.AcceptanceCriteria != null)
            {
                return requirement.AcceptanceCriteria.GetMarkdownText();
            }

            return "";
        }
    }
}
