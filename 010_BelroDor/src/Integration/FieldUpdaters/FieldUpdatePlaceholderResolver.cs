/*
 * Expands {placeholder} tokens in field values written to synced test cases, using the current
 * test case sync context. A lazily built table maps each placeholder to a delegate, and the
 * Feature and Scenario names are aliases for the generic local-test-case ones. A single regex,
 * built on first use from that table's keys, also accepts {env:NAME} and an optional :loader
 * suffix per token. After substitution, a leading {!loader} marker can convert the whole resolved
 * string into a typed object through a registered IFieldValueLoader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BelroDor.Synchronization;

namespace BelroDor.Integration.FieldUpdaters
{
    public class FieldUpdatePlaceholderResolver
    {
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
        internal const string NewLinePlaceholder = "{br}";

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

        /// <summary>
        /// Optional ":name" suffix inside a token, captured as "loader", which selects an
        /// IFieldValueLoader for that one substituted value.
        /// </summary>
        private const string LOADER_REGEX = @"(\:(?<loader>\w+))?";

        /// <summary>
        /// Maps placeholder text, braces included, to a delegate that takes the context and the
        /// bare name; the delegates registered here ignore the name.
        /// </summary>
        private readonly Lazy<Dictionary<string, Func<ITestCaseSyncContext, string, string>>> _replaces;
        private readonly Lazy<Regex> _replaceRegex;
        /// <summary>
        /// Keyed by the loader name written after ":" in a token or after "{!" at the start of a
        /// value; empty when none are given.
        /// </summary>
        private readonly IDictionary<string, IFieldValueLoader> _fieldValueLoaders;

        public FieldUpdatePlaceholderResolver(IDictionary<string, IFieldValueLoader> fieldValueLoaders = null)
        {
            _fieldValueLoaders = fieldValueLoaders ?? new Dictionary<string, IFieldValueLoader>();
            _replaces = new Lazy<Dictionary<string, Func<ITestCaseSyncContext, string, string>>>(() => CreateReplaces(new Dictionary<string, Func<ITestCaseSyncContext, string, string>>
            {
                { LocalTestCaseContainerNamePlaceholder, (ctx, _) => ctx.LocalTestCaseContainer.Name?.Trim() ?? ""},
                { LocalTestCaseContainerDescriptionPlaceholder, (ctx, _) => RemoveIndentation(ctx.LocalTestCaseContainer.Description ?? "")},
                { LocalTestCaseContainerSourcePlaceholder, (ctx, _) => GetLocalTestCaseContainerSource(ctx)},
                { LocalTestCaseNamePlaceholder, (ctx, _) => ctx.LocalTestCase.Name?.Trim() ?? "" },
                { LocalTestCaseDescriptionPlaceholder, (ctx, _) => RemoveIndentation(ctx.LocalTestCase.Description ?? "") },
                { LocalTestCaseSourcePlaceholder, (ctx, _) => GetLocalTestCaseSource(ctx)},
                { LocalTestCaseRuleNamePlaceholder, (ctx, _) => LocalTestCaseRuleName(ctx)},
                { LocalTestCaseContainerSourceFilePathPlaceholder, (ctx, _) => ctx.SourceFile?.ProjectRelativePath ?? ""},
                { LocalTestCaseContainerSourceFileNamePlaceholder, (ctx, _) => ctx.SourceFile?.ProjectRelativePath == null ? "" : Path.GetFileName(ctx.SourceFile.ProjectRelativePath)},
                { LocalTestCaseContainerSourceFileFolderPlaceholder, (ctx, _) => ctx.SourceFile?.ProjectRelativePath == null ? "" : Path.GetDirectoryName(ctx.SourceFile.ProjectRelativePath)},
                { NewLinePlaceholder, (_, _) => Environment.NewLine}
            }));
            // Reads _replaces, so the first use of the regex also builds the table. For
            // "{scenario-name:x}" the name group is "scenario-name" and the loader group is "x";
            // for "{env:HOME}" the env group is "HOME". Braced text that is neither an env
            // reference nor a known key is left as is.
            _replaceRegex = new Lazy<Regex>(() => new Regex(@"\{(?<name>env\:(?<env>[^\}\s]+?)|" + string.Join("|", _replaces.Value.Keys.Select(GetPlaceHolderRegex)) + @")" + LOADER_REGEX + @"\}"));
        }

        private static string GetPlaceHolderRegex(string placeholder)
        {
            // Strips the braces so the key can sit inside the regex's own \{ ... \} frame; e.g.
            // "{br}" becomes "br".
            string escaped = placeholder.Trim('}', '{');
            return Regex.Escape(escaped);
        }

        private Dictionary<string, Func<ITestCaseSyncContext, string, string>> CreateReplaces(Dictionary<string, Func<ITestCaseSyncContext, string, string>> coreReplaces)
        {
            // Adds to the same dictionary and returns it. Each alias reuses the core delegate
            // object, so both spellings resolve identically. The alias keys must stay distinct
            // from the core ones, or Add throws when the lazy value is first built.
            var dictionary = coreReplaces;
            dictionary.Add(FeatureNamePlaceholder, coreReplaces[LocalTestCaseContainerNamePlaceholder]);
            dictionary.Add(FeatureDescriptionPlaceholder, coreReplaces[LocalTestCaseContainerDescriptionPlaceholder]);
            dictionary.Add(FeatureSourcePlaceholder, coreReplaces[LocalTestCaseContainerSourcePlaceholder]);
            dictionary.Add(RuleNamePlaceholder, coreReplaces[LocalTestCaseRuleNamePlaceholder]);
            dictionary.Add(ScenarioNamePlaceholder, coreReplaces[LocalTestCaseNamePlaceholder]);
            dictionary.Add(ScenarioDescriptionPlaceholder, coreReplaces[LocalTestCaseDescriptionPlaceholder]);
            dictionary.Add(ScenarioSourcePlaceholder, coreReplaces[LocalTestCaseSourcePlaceholder]);
            dictionary.Add(FeatureFilePathPlaceholder, coreReplaces[LocalTestCaseContainerSourceFilePathPlaceholder]);
            dictionary.Add(FeatureFileNamePlaceholder, coreReplaces[LocalTestCaseContainerSourceFileNamePlaceholder]);
            dictionary.Add(FeatureFileFolderPlaceholder, coreReplaces[LocalTestCaseContainerSourceFileFolderPlaceholder]);
            return dictionary;
        }

        public object ResolvePlaceholders(ITestCaseSyncContext testCaseSyncContext, object objectValue)
        {
            // Only strings are processed; any other value, including null, is returned unchanged.
            if (!(objectValue is string stringValue))
                return objectValue;

            stringValue = _replaceRegex.Value.Replace(stringValue, match =>
            {
                string name = match.Groups["name"].Value;
                // Names starting with "env:" read the process environment. Any other name was
                // matched from the table's keys, so the lookup with the braces restored finds it.
                string value = name.StartsWith("env:") ? Environment.GetEnvironmentVariable(match.Groups["env"].Value) : _replaces.Value["{" + name + "}"](testCaseSyncContext, name);

                // A loader suffix that names no registered loader is dropped from the output along
                // with the rest of the token, and the plain value is kept.
                if (match.Groups["loader"].Success && _fieldValueLoaders.TryGetValue(match.Groups["loader"].Value, out var loader))
                {
                    value = loader.LoadValueFromString(value)?.ToString();
                }
                return value;
            });

            // Runs on the substituted text, so the marker must come first in the resolved string.
            // E.g. "{!x}{scenario-name}" with loader "x" registered passes the scenario name to
            // that loader and returns its object instead of a string. With no such loader the
            // marker stays in the returned text.
            var loaderMatch = Regex.Match(stringValue, @"^\{\!(?<loader>\w+)\}");
            if (loaderMatch.Success && _fieldValueLoaders.TryGetValue(loaderMatch.Groups["loader"].Value, out var loader2))
            {
                stringValue = stringValue.Substring(loaderMatch.Length);
                return loader2.LoadValueFromString(stringValue);
            }

            return stringValue;
        }

        private string LocalTestCaseRuleName(ITestCaseSyncContext testCaseSyncContext)
        {
            return testCaseSyncContext.LocalTestCase.TestedRule ?? "";
        }

        private string GetLocalTestCaseContainerSource(ITestCaseSyncContext testCaseSyncContext)
        {
            return testCaseSyncContext.LocalTestCaseContainer.GetLocalTestCaseContainerSource() ?? "";
        }

        private string GetLocalTestCaseSource(ITestCaseSyncContext testCaseSyncContext)
        {
            return testCaseSyncContext.LocalTestCaseContainer.GetLocalTestCaseSource(testCaseSyncContext.LocalTestCase) ?? "";
        }

        private string RemoveIndentation(string text)
        {
            if (String.IsNullOrEmpty(text))
                return text;

            // Finds the shortest leading run of spaces and tabs among lines that hold a
            // non-whitespace character; lines with only whitespace are ignored.
            var minIndent = Regex.Matches(text, @"^[ \t]*(?=\S)", RegexOptions.Multiline).OfType<Match>().Select(m => m.Value).OrderBy(i => i.Length).FirstOrDefault();
            if (String.IsNullOrEmpty(minIndent))
                return text;

            // Removes that run from the start of each line; e.g. "  a\n    b" has minimum "  " and
            // becomes "a\n  b". Any unindented line makes the minimum empty, and the text is then
            // returned as is.
            return Regex.Replace(text, "^" + Regex.Escape(minIndent), "", RegexOptions.Multiline);
        }
    }
}
