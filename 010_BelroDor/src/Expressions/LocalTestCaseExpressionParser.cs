/*
 * Parses text conditions into trees of expression objects that decide whether a local test case
 * matches by its tags, its source file path or its name. Each static Parse entry point chooses a
 * Syntax mode and builds a new parser for that call. Through its overrides, the parser turns bare
 * tokens into tag or glob leaves, turns "field operator value" triples into relation leaves, and
 * wraps results in Not, Or and And nodes. When a leaf matches and an evaluation context is given,
 * it registers the matched text and any wildcard captures, with positions offset by the token's
 * Index. ParseConditionalValues pairs parsed conditions with values and folds a main condition
 * into each with And.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BelroDor.IO;
using BelroDor.Projects;
using BelroDor.Synchronization;
using BelroDor.Utils;
using static BelroDor.Expressions.LogicalExpressions;

namespace BelroDor.Expressions
{
    /// <summary>
    /// Parser for parsing an expression for selecting specific local test cases from synchronization.
    /// <para/>Example for a condition expression:
    /// <c>not($tags ~ @wip or $tags ~ @ignore or $tags ~ @manual) and ($sourceFile ~ **/*.ts or $sourceFile ~ **/*.java)</c>
    /// <para/>Example for a single tag for synchronization using the global synchronization filter (this behaves differently from conditional expression to support the usage of wildcard values):
    /// <c>@my_important_tag*</c>
    /// </summary>
    public partial class LocalTestCaseExpressionParser : LogicalExpressionParser<ILocalTestCaseExpression, ILocalTestCaseExpressionInput>
    {
        /// <summary>
        /// Allowed operators per field. CreateRelationPredicate rejects any field name that is not
        /// a key here and any operator not listed for that field, so a new field needs an entry
        /// here and a case in that method's switch.
        /// </summary>
        private static readonly Dictionary<string, string[]> FieldOperators = new Dictionary<string, string[]>
        {
            { TagsField, new[]{"~"} },
            { SourceFileField, new[]{"~"} },
            { NameField, new[]{"="} }
        };

        internal class TagLiteral : ILocalTestCaseExpression
        {
            private readonly string _tagName;

            public TagLiteral(string tagName)
            {
                // TrimStart removes every leading '@', so "@@x" is compared as "x"; unescaping
                // happens after trimming.
                this._tagName = UnescapeAsterisks(tagName.TrimStart('@'));
            }

            private static string UnescapeAsterisks(string value)
            {
                return value.Replace(@"\*", "*");
            }

            /// <summary>
            /// string.Equals here is ordinal and case-sensitive. Only the first equal tag is
            /// registered with the context.
            /// </summary>
            private bool EvaluateForTagNames(IEnumerable<string> tagNames, IExpressionEvaluationContext evaluationContext)
            {
                var match = tagNames.FirstOrDefault(tn => tn.Equals(this._tagName));
                if (match == null)
                    return false;

                evaluationContext?.RegisterLiteralMatch<TagLiteral>(match, this);
                return true;
            }

            public bool Evaluate(ILocalTestCaseExpressionInput input, IExpressionEvaluationContext evaluationContext)
            {
                // A null Tags list cannot be evaluated in full; EvaluatePartial reports
                // CannotDetermine for the same input instead of throwing.
                if (input.Tags == null)
                    throw new NotSupportedException("Evaluating tag expressions for container nodes is not supported.");

                return EvaluateForTagNames(input.Tags, evaluationContext);
            }

            public PartialBoolean EvaluatePartial(ILocalTestCaseExpressionInput input, IExpressionEvaluationContext evaluationContext = null)
            {
                if (input.Tags == null)
                    return PartialBoolean.CannotDetermine;

                return EvaluateForTagNames(input.Tags, evaluationContext).ToPartialBoolean();
            }

            public string GetDisplayText()
            {
                // Shows the unescaped tag name, so an escaped "\*" appears as a bare '*'.
                return $"($tags ~ @{this._tagName})";
            }

            public override string ToString()
            {
                // ensure that parentheses that end up in the tag name are fixed
                var tagName = _tagName.Replace(@"\(", @"\\(").Replace(@"\)", @"\\)");
                return @"@" + tagName;
            }
        }

        /// <summary>
        /// Tag match against a wildcard pattern built by ParseWildcard. The original token is kept
        /// so the display text can show it verbatim and capture positions can be offset by its
        /// Index.
        /// </summary>
        internal class RegexTagLiteral : ILocalTestCaseExpression
        {
            private readonly Regex _tagNameRe;
            private readonly Token _token;

            public RegexTagLiteral(Regex tagNameRe, Token token)
            {
                this._tagNameRe = tagNameRe ?? throw new ArgumentNullException(nameof(tagNameRe));
                this._token = token;
            }

            private bool EvaluateForTagNames(IEnumerable<string> tagNames, IExpressionEvaluationContext evaluationContext)
            {
                // Select is lazy, so the regex runs only until the first tag that matches.
                // FirstOrDefault yields null when no tag matches.
                var match = tagNames.Select(v => _tagNameRe.Match(v)).FirstOrDefault(m => m.Success);
                if (match == null)
                    return false;

                evaluationContext?.RegisterLiteralMatch<RegexTagLiteral>(match.Value, this);
                // Each wildcard group in the pattern becomes a capture, numbered in the order the
                // '*' characters appear.
                RegisterRegexCaptures(evaluationContext, match, _token.Index);

                return true;
            }

            public bool Evaluate(ILocalTestCaseExpressionInput input, IExpressionEvaluationContext evaluationContext)
            {
                if (input.Tags == null)
                    throw new NotSupportedException("Evaluating tag expressions for container nodes is not supported.");

                return EvaluateForTagNames(input.Tags, evaluationContext);
            }

            public PartialBoolean EvaluatePartial(ILocalTestCaseExpressionInput input, IExpressionEvaluationContext evaluationContext = null)
            {
                if (input.Tags == null)
                    return PartialBoolean.CannotDetermine;

                return EvaluateForTagNames(input.Tags, evaluationContext).ToPartialBoolean();
            }

            public string GetDisplayText()
            {
                // Uses the raw token text, with its '@', wildcards and escapes, not the regex.
                return $"($tags ~ {_token.Value})";
            }

            public override string ToString()
            {
                return $"/@{this._tagNameRe}/";
            }

            /// <summary>
            /// Returns null when the literal has no unescaped '*', which makes CreateTagPredicate
            /// fall back to an exact TagLiteral.
            /// </summary>
            internal static ILocalTestCaseExpression ParseWildcard(Token token)
            {
                var literal = token.Value.TrimStart('@');

                if (!HasWildcard(literal))
                    return null;

                return new RegexTagLiteral(ParseWildcardToRegex(literal), token);
            }

            /// <summary>
            /// Examples: "ui_*" and "*x" return true (a '*' at index 0 counts); "a\*b" returns
            /// false.
            /// </summary>
            internal static bool HasWildcard(string literal)
            {
                // search for a wildcard '*' character that is not escaped with '\*'
                for (int i = 0; i < literal.Length; i++)
                    if (literal[i] == '*' && (i <= 0 || literal[i - 1] != '\\'))
                        return true;
                return false;
            }

            /// <summary>
            /// Splits the literal at each unescaped '*', escapes each segment and joins them with
            /// "(.*)" groups anchored at both ends. Trace: "ui_*_smoke" gives segments ["ui_",
            /// "_smoke"] and the pattern "^ui_(.*)_smoke$"; "a\*b*" gives ["a*b", ""] and
            /// "^a\*b(.*)$". Singleline lets a wildcard also match newlines.
            /// </summary>
            internal static Regex ParseWildcardToRegex(string literal)
            {
                // Holds the text segments between wildcards, not indexes.
                var asteriskSplitIndex = new List<string>();
                var sb = new StringBuilder();

                for (int i = 0; i < literal.Length; i++)
                {
                    // wildcard escape '\*'
                    if (literal[i] == '\\' && i + 1 < literal.Length && literal[i + 1] == '*')
                    {
                        sb.Append('*');
                        // Skips the '*' that was just appended as a literal.
                        i++;
                    }
                    // wildcard '*'
                    else if(literal[i] == '*')
                    {
                        asteriskSplitIndex.Add(sb.ToString());
                        sb.Clear();
                    }
                    else
                    {
                        sb.Append(literal[i]);
                    }
                }

                // The last segment is added even when it is empty, so a trailing '*' still
                // produces a trailing group.
                asteriskSplitIndex.Add(sb.ToString());

                // Escaping makes characters such as '.', '(' or '+' in a tag match literally.
                var escapedStringValues = asteriskSplitIndex.Select(Regex.Escape);

                return new Regex("^" + string.Join("(.*)", escapedStringValues) + "$", RegexOptions.Singleline);
            }
        }

        /// <summary>
        /// Source file match by glob. The match itself is delegated to the file system's glob
        /// matcher using the base folder and the document's full path; capture values come from a
        /// separate regex built from the glob and run against the project-relative path.
        /// </summary>
        internal class PathSpecifier : ILocalTestCaseExpression
        {
            private readonly string _glob;
            private readonly string _baseFolder;
            private readonly IFileSystem _fileSystem;
            /// <summary>
            /// Called on every Evaluate, so the project is looked up at evaluation time rather than
            /// when the expression is parsed.
            /// </summary>
            private readonly Func<ISyncProject> _bddProjectProvider;
            private readonly Token _token;
            /// <summary>
            /// Lazy, so the capture regex is built once, on the first match evaluated with a
            /// context.
            /// </summary>
            private readonly Lazy<Regex> _captureRegex;

            public PathSpecifier(string glob, string baseFolder, IFileSystem fileSystem, Func<ISyncProject> bddProjectProvider, Token token)
            {
                this._glob = glob ?? throw new ArgumentNullException(nameof(glob));
                this._baseFolder = baseFolder ?? throw new ArgumentNullException(nameof(baseFolder));
                this._fileSystem = fileSystem;
                this._bddProjectProvider = bddProjectProvider ?? throw new ArgumentNullException(nameof(bddProjectProvider));
                this._token = token;
                this._captureRegex = new Lazy<Regex>(this.CreateCaptureRegex);
            }

            public bool Evaluate(ILocalTestCaseExpressionInput input, IExpressionEvaluationContext evaluationContext = null)
            {
                var sourceDocument = input.SourceReference;
                // The glob matcher sees the full path, while registrations at 212 and 244 use
                // ProjectRelativePath.
                var fullPath = _bddProjectProvider().GetFullPath(sourceDocument);
                var match = _fileSystem.GlobMatcher.Match(this._baseFolder, this._glob, fullPath);

                if (match)
                {
                    evaluationContext?.RegisterLiteralMatch<PathSpecifier>(sourceDocument.ProjectRelativePath, this);
                    RegisterCaptures(evaluationContext, sourceDocument);
                }

                return match;
            }

            private Regex CreateCaptureRegex()
            {
                try
                {
                    return new Regex(Regex.Replace(this._glob, @"(\*\*|\*|[\\\/]|[^\\\/\*]+)", m =>
                    {
                        switch (m.Value)
                        {
                            case "**": return @"(.*)";
                            case "*": return @"([^\\\/]*)";
                            case "\\": case "/": return @"[\\\/]";
                            default: return Regex.Escape(m.Value);
                        }
                    }));
                }
                catch
                {
                    return null;
                }
            }

            private void RegisterCaptures(IExpressionEvaluationContext evaluationContext, ISourceReference sourceReference) 
            {
                // With no context there is nothing to register, so the capture regex is not even
                // built.
                if (evaluationContext == null) 
                    return;
                var match = this._captureRegex.Value.Match(sourceReference.ProjectRelativePath);

                if (match.Success) 
                    RegisterRegexCaptures(evaluationContext, match, _token.Index);
            }

            public PartialBoolean EvaluatePartial(ILocalTestCaseExpressionInput input, IExpressionEvaluationContext evaluationContext = null)
            {
                // The path is always available, so this never yields CannotDetermine.
                return Evaluate(input, evaluationContext).ToPartialBoolean();
            }

            public string GetDisplayText()
            {
                return $"($sourceFile ~ {this._glob})";
            }

            public override string ToString()
            {
                return _glob;
            }
        }

        /// <summary>
        /// Matches when the input's name equals the expected name exactly, using an ordinal,
        /// case-sensitive comparison; it is built only from the relation form "$name = value".
        /// </summary>
        internal class LocalTestCaseNameEquality : ILocalTestCaseExpression
        {
            private readonly string _expectedName;

            public LocalTestCaseNameEquality(string expectedName)
            {
                _expectedName = expectedName;
            }

            private bool EvaluateForName(string name, IExpressionEvaluationContext evaluationContext)
            {
                if (name.Equals(_expectedName))
                {
                    evaluationContext?.RegisterLiteralMatch<LocalTestCaseNameEquality>(name, this);
                    return true;
                }
                return false;
            }

            public bool Evaluate(ILocalTestCaseExpressionInput input, IExpressionEvaluationContext evaluationContext = null)
            {
                // A null Name cannot be evaluated in full; EvaluatePartial reports CannotDetermine
                // for the same input instead of throwing.
                if (input.Name == null)
                    throw new NotSupportedException("Evaluating name expressions for container nodes is not supported.");

                return EvaluateForName(input.Name, evaluationContext);
            }

            public PartialBoolean EvaluatePartial(ILocalTestCaseExpressionInput input, IExpressionEvaluationContext evaluationContext = null)
            {
                if (input.Name == null)
                    return PartialBoolean.CannotDetermine;

                return EvaluateForName(input.Name, evaluationContext).ToPartialBoolean();
            }

            public string GetDisplayText()
            {
                // The display text leaves the name unquoted, while ToString wraps it in
                // apostrophes.
                return $"($name = {_expectedName})";
            }

            public override string ToString()
            {
                return "$name='" + _expectedName + "'";
            }
        }

        /// <summary>
        /// ParseConditionalValues detects this type with "is True" to skip wrapping conditions in
        /// And.
        /// </summary>
        internal class True : LogicalExpressions.True<ILocalTestCaseExpressionInput>, ILocalTestCaseExpression
        {
            public string GetDisplayText()
            {
                return "true";
            }
        }

        internal class False : LogicalExpressions.False<ILocalTestCaseExpressionInput>, ILocalTestCaseExpression
        {
            public string GetDisplayText()
            {
                return "false";
            }
        }

        internal partial class Not : LogicalExpressions.Not<ILocalTestCaseExpressionInput>, ILocalTestCaseExpression
        {
            private ILocalTestCaseExpression _expression;

            public string GetDisplayText()
            {
                return "not " + _expression.GetDisplayText();
            }
        }

        partial class Or : LogicalExpressions.Or<ILocalTestCaseExpressionInput>, ILocalTestCaseExpression
        {
            private ILocalTestCaseExpression _left;
            private ILocalTestCaseExpression _right;

            public string GetDisplayText()
            {
                // The parentheses keep the grouping visible in display text for nested operators.
                return "(" + this._left.GetDisplayText() + " or " + this._right.GetDisplayText() + ")";
            }
        }

        internal partial class And : LogicalExpressions.And<ILocalTestCaseExpressionInput>, ILocalTestCaseExpression
        {
            private ILocalTestCaseExpression _left;
            private ILocalTestCaseExpression _right;

            public string GetDisplayText()
            {
                return "(" + this._left.GetDisplayText() + " and " + this._right.GetDisplayText() + ")";
            }
        }

        /// <summary>
        /// Constants, so the static FieldOperators table can use them regardless of declaration
        /// order; they also appear in error messages.
        /// </summary>
        private const string TagsField = "$tags";
        private const string SourceFileField = "$sourceFile";
        private const string NameField = "$name";

        private readonly string _baseFolder;
        private readonly IFileSystem _fileSystem;
        private readonly Func<ISyncProject> _bddProjectProvider;
        private readonly Syntax _syntax;

        /// <summary>
        /// Decides how a bare token (one not in "field operator value" form) is read. TagOnly and
        /// Generic both read it as a tag and differ only in the hint in the error text;
        /// SourceFilesOnly reads it as a glob.
        /// </summary>
        internal enum Syntax
        {
            TagOnly,
            SourceFilesOnly,
            Generic
        }
        
        internal LocalTestCaseExpressionParser(Syntax syntax, string baseFolder, IFileSystem fileSystem, Func<ISyncProject> bddProjectProvider) : base(true)
        {
            this._syntax = syntax;
            this._baseFolder = baseFolder;
            this._fileSystem = fileSystem;
            this._bddProjectProvider = bddProjectProvider;
        }

        /// <summary>
        /// Group 0 (the whole match) and groups that did not participate are skipped. Each capture
        /// is registered at the token's Index plus the group's offset in the matched string: with a
        /// token at index 10 and "^ui_(.*)$" matching "ui_login", "login" is registered at 13.
        /// </summary>
        private static void RegisterRegexCaptures(IExpressionEvaluationContext evaluationContext, Match match, int tokenIndex)
        {
            foreach (Group captureGroup in match.Groups.OfType<Group>().Skip(1).Where(g => g.Success)) //skip 0 as it is the overall match
            {
                evaluationContext?.RegisterCapture(captureGroup.Value, tokenIndex + captureGroup.Index);
            }
        }

        protected override ILocalTestCaseExpression CreatePredicate(Token token)
        {
            switch (this._syntax)
            {
                case Syntax.TagOnly: return CreateTagPredicate(token, true);
                case Syntax.SourceFilesOnly: return CreateSourceFilePredicate(token);
                // Generic is also the fallback for any other value, so in that mode $sourceFile
                // and $name can only be reached through the relation form.
                default: return CreateTagPredicate(token, false);

            }
        }

        private ILocalTestCaseExpression CreateLocalTestCaseNamePredicate(Token token)
        {
            return new LocalTestCaseNameEquality(token.Value);
        }

        private ILocalTestCaseExpression CreateSourceFilePredicate(Token token)
        {
            // A bare "@..." is rejected so it is not mistaken for a tag. The relation form builds
            // PathSpecifier directly and skips this check.
            if (token.Value.StartsWith("@"))
                throw new LogicalExpressionException($"Invalid source file predicate '{token.Value}'. To filter for files or folders that start with '@' please use the '$sourceFile ~ @myfile' form.");
            return new PathSpecifier(token.Value, _baseFolder, _fileSystem, this._bddProjectProvider, token);
        }

        private static ILocalTestCaseExpression CreateTagPredicate(Token token, bool tagPredicateOnly)
        {
            if (!token.Value.StartsWith("@"))
            {
                // tagPredicateOnly only removes the hint about the other fields; validation is the
                // same either way.
                var additionalInfo = tagPredicateOnly ? "" : (" To filter for source file, use '" + SourceFileField + " ~ **/Addition.feature'; to filter for test name, use '" + NameField + " = \"Add two numbers\"' syntax.");
                throw new LogicalExpressionException($"Invalid tag predicate '{token.Value}'. Tag predicates must contain the leading '@' character ('@some_tag')." + additionalInfo);
            }
            // Wildcard form is tried first; "@smoke" becomes a TagLiteral, "@smoke_*" a
            // RegexTagLiteral.
            return RegexTagLiteral.ParseWildcard(token) ?? new TagLiteral(token.Value);
        }

        /// <summary>
        /// Validation runs in order: field name, then operator, then dispatch. With the current
        /// FieldOperators keys the default case cannot be reached.
        /// </summary>
        protected override ILocalTestCaseExpression CreateRelationPredicate(string relationOperator, string fieldName, Token valueToken)
        {
            string[] operators;
            if (!FieldOperators.TryGetValue(fieldName, out operators))
            {
                throw new LogicalExpressionException($"Invalid field name: '{fieldName}'. For relations only the field names { string.Join(", ", FieldOperators.Keys.Select(k => $"'{k}'"))} can be used.");
            }
            if (!operators.Contains(relationOperator))
            {
                throw new LogicalExpressionException($"Invalid relation operator: '{relationOperator}'. For field '{fieldName}' only the operator(s) { string.Join(", ", operators.Select(op => $"'{op}'")) } can be used.");
            }

            switch (fieldName)
            {
                // The relation "$tags ~ value" follows the same '@' and wildcard rules as a bare
                // tag.
                case TagsField: return CreateTagPredicate(valueToken, true);
                case SourceFileField: return new PathSpecifier(valueToken.Value, _baseFolder, _fileSystem, this._bddProjectProvider, valueToken);
                case NameField: return CreateLocalTestCaseNamePredicate(valueToken);
                default: throw new LogicalExpressionException($"Field '{fieldName}' is not supported.");
            }
        }

        protected override void ThrowInvalidTokenError(Token token, TokenType expectedTokenType, TokenType actualTokenType)
        {
            // This case targets a condition whose field reference is missing, so the operator sits
            // where a field or value belongs; the message points to shell variable expansion.
            if (expectedTokenType == TokenType.String && actualTokenType == TokenType.Operator)
            {
                throw new LogicalExpressionException($"Syntax error near '{token.Value}'. A field reference (e.g. $sourceFile) or a value was expected, but got an operator ('{token.Value}'). Please check if the condition is correct. " +
                    "The field reference might have been processed by your shell. In that case, use different quotes (e.g. apostrophes) or apply escaping (`$ for PowerShell, \\$ for *nix shells).");
            }

            base.ThrowInvalidTokenError(token, expectedTokenType, actualTokenType);
        }

        protected override ILocalTestCaseExpression CreateTrue()
        {
            return new True();
        }

        protected override ILocalTestCaseExpression CreateNot(ILocalTestCaseExpression expression)
        {
            return new Not(expression);
        }

        protected override ILocalTestCaseExpression CreateOr(ILocalTestCaseExpression left, ILocalTestCaseExpression right)
        {
            return new Or(left, right);
        }

        protected override ILocalTestCaseExpression CreateAnd(ILocalTestCaseExpression left, ILocalTestCaseExpression right)
        {
            return new And(left, right);
        }

        /// <summary>
        /// The lambda delays reading the command context's Project until a source file predicate is
        /// evaluated.
        /// </summary>
        public static ILocalTestCaseExpression ParseExpressionOrNull(
            string expression,
            ICommandContext context) => ParseExpressionOrNull(expression, context.Settings.BaseFolder, context.FileSystem, () => context.AsCommandContext().Project);

        public static ILocalTestCaseExpression ParseExpressionOrNull(
            string expression,
            string baseFolder,
            IFileSystem fileSystem,
            Func<ISyncProject> bddProjectProvider)
        {
            // Blank input yields null, which DoesSatisfyCondition treats as always satisfied.
            if (string.IsNullOrWhiteSpace(expression))
                return null;
            return ParseExpression(expression, Syntax.Generic, baseFolder, fileSystem, bddProjectProvider);
        }

        public static ILocalTestCaseExpression ParseTagExpressionOrNull(
            string expression,
            ICommandContext context) => ParseTagExpressionOrNull(expression, context.Settings.BaseFolder, context.FileSystem, () => context.AsCommandContext().Project);

        public static ILocalTestCaseExpression ParseTagExpressionOrNull(
            string expression,
            string baseFolder,
            IFileSystem fileSystem,
            Func<ISyncProject> bddProjectProvider)
        {
            if (string.IsNullOrWhiteSpace(expression))
                return null;
            return ParseExpression(expression, Syntax.TagOnly, baseFolder, fileSystem, bddProjectProvider);
        }

        public static ILocalTestCaseExpression ParseSourceFileExpressionsOrNull(
            string[] expressions,
            ICommandContext context) => ParseSourceFileExpressionsOrNull(expressions, context.Settings.BaseFolder, context.FileSystem, () => context.AsCommandContext().Project);

        public static ILocalTestCaseExpression ParseSourceFileExpressionsOrNull(
            string[] expressions,
            string baseFolder,
            IFileSystem fileSystem,
            Func<ISyncProject> bddProjectProvider)
        {
            // Each non-blank entry is parsed on its own and combined left-nested with Or: ["a",
            // "b", "c"] becomes Or(Or(a, b), c). The result is null if every entry is blank.
            if (expressions == null || expressions.Length == 0)
                return null;

            ILocalTestCaseExpression localTestCaseExpression = null;

            foreach (string expression in expressions)
            {
                var parsedExpression = ParseSourceFileExpressionOrNull(expression, baseFolder, fileSystem, bddProjectProvider);

                if (parsedExpression == null) 
                    continue;

                localTestCaseExpression = localTestCaseExpression != null
                    ? (ILocalTestCaseExpression)new Or(localTestCaseExpression, parsedExpression)
                    : parsedExpression;
            }

            return localTestCaseExpression;
        }

        public static ILocalTestCaseExpression ParseSourceFileExpressionOrNull(
            string expression,
            ICommandContext context) => ParseSourceFileExpressionOrNull(expression, context.Settings.BaseFolder, context.FileSystem, () => context.AsCommandContext().Project);

        public static ILocalTestCaseExpression ParseSourceFileExpressionOrNull(
            string expression,
            string baseFolder,
            IFileSystem fileSystem,
            Func<ISyncProject> bddProjectProvider)
        {
            if (string.IsNullOrWhiteSpace(expression))
                return null;
            return ParseExpression(expression, Syntax.SourceFilesOnly, baseFolder, fileSystem, bddProjectProvider);
        }

        /// <summary>
        /// A fresh parser is created per call. Only LogicalExpressionException is wrapped into a
        /// BelroDorException with ErrorCode.ConditionError and the original text; other exceptions
        /// pass through.
        /// </summary>
        private static ILocalTestCaseExpression ParseExpression(
            string expression,
            Syntax syntax,
            string baseFolder, 
            IFileSystem fileSystem,
            Func<ISyncProject> bddProjectProvider)
        {
            try
            {
                return new LocalTestCaseExpressionParser(syntax, baseFolder, fileSystem, bddProjectProvider).Parse(expression);
            }
            catch (LogicalExpressionException e)
            {
                throw new BelroDorException(ErrorCode.ConditionError, $"Error parsing condition '{expression}': {e.Message}");
            }
        }

        public static (ILocalTestCaseExpression condition, TValue value)[] ParseConditionalValues<TValue>(string mainCondition, TValue mainValue,
            Dictionary<string, TValue> conditionalValues, ICommandContext context)
        {
            ILocalTestCaseExpression mainConditionExpression =
                ParseExpressionOrNull(mainCondition, context)
                ?? new True();
            if (conditionalValues != null && conditionalValues.Any())
            {
                var result = new List<(ILocalTestCaseExpression condition, TValue value)>();
                foreach (var el in conditionalValues)
                {
                    var condition = (el.Key == "otherwise" ? null : ParseExpressionOrNull(el.Key, context))
                        ?? new True();
                    // A blank main condition parses to True, and wrapping with it would not change
                    // the result.
                    if (!(mainConditionExpression is True))
                        condition = new And(mainConditionExpression, condition);
                    result.Add((condition, el.Value));
                }
                return result.ToArray();
            }
            else
            {
                return new[] { (mainConditionExpression, mainValue) };
            }
        }
    }

}
