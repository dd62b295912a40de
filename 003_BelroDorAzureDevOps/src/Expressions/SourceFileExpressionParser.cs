/*
 * Builds filter expressions over source files, where each operand is a glob pattern and the shared
 * grammar supplies and, or, not and parentheses. A parser instance carries a base folder and a
 * project provider and hands both to every PathSpecifier it creates. Several expression strings
 * are parsed one by one and joined with Or nodes. Matching happens at evaluation time: the project
 * folder is fetched from the provider and joined with the file's project-relative path. That path
 * is then tested against the glob relative to the base folder.
 */
using System;
using System.IO;
using Microsoft.Extensions.FileSystemGlobbing;
using BelroDor.AzureDevOps.Projects;

namespace BelroDor.AzureDevOps.Expressions
{
    class SourceFileExpressionParser : LogicalExpressionParser<ISourceFileExpression, ISourceFile>
    {
        private readonly string _baseFolder;
        private readonly Func<IBddProject> _bddProjectProvider;

        public SourceFileExpressionParser(string baseFolder, Func<IBddProject> bddProjectProvider)
        {
            _baseFolder = baseFolder;
            _bddProjectProvider = bddProjectProvider;
        }

        protected override ISourceFileExpression CreateOperand(string token)
        {
            return new PathSpecifier(token, _baseFolder, _bddProjectProvider);
        }

        protected override ISourceFileExpression CreateTrue()
        {
            return new True();
        }

        protected override ISourceFileExpression CreateNot(ISourceFileExpression expression)
        {
            return new Not(expression);
        }

        protected override ISourceFileExpression CreateOr(ISourceFileExpression left, ISourceFileExpression right)
        {
            return new Or(left, right);
        }

        protected override ISourceFileExpression CreateAnd(ISourceFileExpression left, ISourceFileExpression right)
        {
            return new And(left, right);
        }

        public static ISourceFileExpression ParseExpressionOrNull(string expression, string baseFolder, Func<IBddProject> bddProjectProvider)
        {
            if (string.IsNullOrWhiteSpace(expression))
            {
                return null;
            }

            return ParseExpression(expression, baseFolder, bddProjectProvider);
        }

        /// <summary>
        /// Each entry is parsed on its own, so one entry's parentheses cannot affect another. Blank
        /// entries are skipped: ["a", "", "b"] gives Or(a, b), and an array of only blanks returns
        /// null. Nodes nest to the left, as in Or(Or(a, b), c).
        /// </summary>
        public static ISourceFileExpression ParseExpressionsOrNull(string[] expressions, string baseFolder, Func<IBddProject> bddProjectProvider)
        {
            if (expressions == null || expressions.Length == 0)
            {
                return null;
            }

            ISourceFileExpression result = null;
            foreach (var expression in expressions)
            {
                var singleExpression = ParseExpressionOrNull(expression, baseFolder, bddProjectProvider);
                if (singleExpression != null)
                    result = result == null ? singleExpression : new Or(result, singleExpression);
            }

            return result;
        }

        private static ISourceFileExpression ParseExpression(string expression, string baseFolder, Func<IBddProject> bddProjectProvider)
        {
            try
            {
                return new SourceFileExpressionParser(baseFolder, bddProjectProvider).Parse(expression);
            }
            catch (LogicalExpressionException ex)
            {
                // Parser errors become BelroDorException carrying the expression text; the inner
                // exception is not attached.
                throw new Utils.BelroDorException("Error parsing source file expression '" + expression + "': " + ex.Message);
            }
        }

#pragma warning disable CA1033
        internal class PathSpecifier: 
            ISourceFileExpression
        {
            private readonly string _glob;
            private readonly string _baseFolder;
            private readonly Func<IBddProject> _bddProjectProvider;
            private readonly Matcher _matcher;

            public PathSpecifier(string glob, string baseFolder, Func<IBddProject> bddProjectProvider)
            {
                _glob = glob ?? throw new ArgumentNullException(nameof(glob));
                _baseFolder = baseFolder ?? throw new ArgumentNullException(nameof(baseFolder));
                _bddProjectProvider = bddProjectProvider ?? throw new ArgumentNullException(nameof(bddProjectProvider));

                // Matching ignores case in both patterns and paths.
                _matcher = new Matcher(StringComparison.OrdinalIgnoreCase);
                var glob2 = _glob.StartsWith(_baseFolder, StringComparison.OrdinalIgnoreCase)
                    ? _glob.Substring(_baseFolder.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                    : _glob;
                _matcher.AddInclude(glob2);
            }

            public bool Evaluate(ISourceFile input)
            {
                // The provider is called on every evaluation rather than in the constructor, so
                // the project folder is looked up each time a file is tested.
                return _matcher.Match(_baseFolder, Path.Combine(_bddProjectProvider().ProjectFolder, input.ProjectRelativePath)).HasMatches;
            }

            /// <summary>
            /// Returns the glob as written, before the base folder was stripped.
            /// </summary>
            public override string ToString()
            {
                return _glob;
            }
        }

        /// <summary>
        /// The nested node classes reuse the generic logic and add only the ISourceFileExpression
        /// type, so the factories can return them.
        /// </summary>
        internal class True: LogicalExpressions.True<ISourceFile>, ISourceFileExpression
        {
        }

        internal class False : LogicalExpressions.False<ISourceFile>, ISourceFileExpression
        {
        }

        internal class Not : LogicalExpressions.Not<ISourceFile>, ISourceFileExpression
        {
            public Not(ILogicalExpression<ISourceFile> expr) : base(expr)
            {
            }
        }

        class Or : LogicalExpressions.Or<ISourceFile>, ISourceFileExpression
        {
            public Or(ILogicalExpression<ISourceFile> left, ILogicalExpression<ISourceFile> right) : base(left, right)
            {
            }
        }
        class And : LogicalExpressions.And<ISourceFile>, ISourceFileExpression
        {
            public And(ILogicalExpression<ISourceFile> left, ILogicalExpression<ISourceFile> right) : base(left, right)
            {
            }
        }
#pragma warning restore CA1033
    }
}
