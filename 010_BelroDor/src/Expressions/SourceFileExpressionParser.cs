/*
 * Parses path-glob filter expressions over project source files into trees of
 * ISourceFileExpression nodes. The inherited LogicalExpressionParser drives parsing and calls the
 * Create overrides here. Each operand token becomes a PathSpecifier that matches a file by glob
 * against a base folder. True, Not, Or and And wrap the shared generic logical nodes so that those
 * nodes also satisfy ISourceFileExpression. The static entry points create a fresh parser per
 * expression and turn parse failures into BelroDorException.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Microsoft.Extensions.FileSystemGlobbing;
using BelroDor.Projects;
using BelroDor.Utils;

namespace BelroDor.Expressions
{
    internal class SourceFileExpressionParser : LogicalExpressionParser<ISourceFileExpression, ISourceFile>
    {
        /// <summary>
        /// Leaf node that tests whether a source file's full path, rebuilt from the project folder,
        /// matches the glob taken relative to the base folder.
        /// </summary>
        internal class PathSpecifier : ISourceFileExpression
        {
            private readonly string _glob;
            private readonly string _baseFolder;
            /// <summary>
            /// Invoked on every Evaluate, so the project folder is read at match time rather than
            /// when the expression is parsed.
            /// </summary>
            private readonly Func<IBddProject> _bddProjectProvider;
            private readonly Matcher _matcher;

            public PathSpecifier(string glob, string baseFolder, Func<IBddProject> bddProjectProvider)
            {
                _glob = glob ?? throw new ArgumentNullException(nameof(glob));
                _baseFolder = baseFolder ?? throw new ArgumentNullException(nameof(baseFolder));
                _bddProjectProvider = bddProjectProvider ?? throw new ArgumentNullException(nameof(bddProjectProvider));
                // Matching ignores letter case, using ordinal comparison.
                _matcher = new Matcher(StringComparison.OrdinalIgnoreCase);
                // A glob written with the base folder in front is cut down to the part after it,
                // because the matcher's patterns are relative to the root passed to Match; e.g.
                // base "C:\repo" and glob "C:\repo\Features\*.feature" give "Features\*.feature".
                // A glob not starting with the base folder is used as written.
                string filterPart = _glob.StartsWith(_baseFolder, StringComparison.OrdinalIgnoreCase)
                    ? _glob.Substring(_baseFolder.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) : _glob;
                _matcher.AddInclude(filterPart);
            }

            public bool Evaluate(ISourceFile input, IExpressionEvaluationContext evaluationContext = null)
            {
                // The file's absolute path is rebuilt from the project folder plus its
                // project-relative path, and Match relates it to _baseFolder before testing the
                // include pattern.
                var result = _matcher.Match(_baseFolder, Path.Combine(_bddProjectProvider().ProjectFolder, input.ProjectRelativePath));
                return result.HasMatches;
            }

            public override string ToString()
            {
                // Returns the glob as written, base folder included, not the trimmed pattern.
                return _glob;
            }
        }

        internal class True : LogicalExpressions.True<ISourceFile>, ISourceFileExpression
        {
        }

        internal class False : LogicalExpressions.False<ISourceFile>, ISourceFileExpression
        {
        }

        internal class Not : LogicalExpressions.Not<ISourceFile>, ISourceFileExpression
        {
            public Not(ILogicalExpression<ISourceFile> expr) : base(expr) { }
        }

        private class Or : LogicalExpressions.Or<ISourceFile>, ISourceFileExpression
        {
            public Or(ILogicalExpression<ISourceFile> left, ILogicalExpression<ISourceFile> right) : base(left, right) { }
        }

        private class And : LogicalExpressions.And<ISourceFile>, ISourceFileExpression
        {
            public And(ILogicalExpression<ISourceFile> left, ILogicalExpression<ISourceFile> right) : base(left, right) { }
        }

        private readonly string _baseFolder;
        private readonly Func<IBddProject> _bddProjectProvider;

        public SourceFileExpressionParser(string baseFolder, Func<IBddProject> bddProjectProvider)
        {
            _baseFolder = baseFolder;
            _bddProjectProvider = bddProjectProvider;
        }

        protected override ISourceFileExpression CreateOperand(Token token)
        {
            // Every operand token, whatever its text, becomes a path glob.
            return new PathSpecifier(token.Value, _baseFolder, _bddProjectProvider);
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

        public static ISourceFileExpression? ParseExpressionOrNull(string? expression, string baseFolder, Func<IBddProject> bddProjectProvider)
        {
            if (String.IsNullOrWhiteSpace(expression))
                return null;

            return ParseExpression(expression, baseFolder, bddProjectProvider);
        }

        public static ISourceFileExpression? ParseExpressionsOrNull(string[]? expressions, string baseFolder, Func<IBddProject> bddProjectProvider)
        {
            if (expressions == null || expressions.Length == 0)
                return null;

            ISourceFileExpression? result = null;
            // Blank entries are skipped and the rest are chained left-nested, so [a, b, c] yields
            // Or(Or(a, b), c); input with only blank entries returns null.
            foreach (string expression in expressions)
            {
                var expr = ParseExpressionOrNull(expression, baseFolder, bddProjectProvider);
                if (expr == null)
                    continue;

                result = result != null ? (ISourceFileExpression)new Or(result, expr) : expr;
            }

            return result;
        }

        private static ISourceFileExpression ParseExpression(string expression, string baseFolder, Func<IBddProject> bddProjectProvider)
        {
            try
            {
                // A new parser is created per call because the base folder and project provider
                // are instance state.
                return new SourceFileExpressionParser(baseFolder, bddProjectProvider).Parse(expression);
            }
            catch (LogicalExpressionException ex)
            {
                throw new BelroDorException($"Error parsing source file expression '{expression}': {ex.Message}");
            }
        }
    }
}
