/*
 * Records edits as indices into the original text and applies them only when updated text is
 * requested, leaving the CodeFile unchanged. Every position passed in refers to the original text,
 * whatever was recorded before. This works because changes are applied from the highest index
 * down, so no change shifts the target of one still waiting. Removes that overlap or touch an
 * earlier remove are rejected when added.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace BelroDor.AzureDevOps.Utils.Code
{
    public class CodeFileUpdater
    {
        /// <summary>
        /// One edit at an original index: remove RemovedCharacters, then insert InsertedText at the
        /// same spot, which makes a replace. ChangeIndex is the order in which it was added.
        /// </summary>
        [DebuggerDisplay("#{ChangeIndex}:{SourceCodeIndex}-{RemovedCharacters}+[{InsertedText}]")]
        class Change
        {
            public int ChangeIndex { get; }
            public int SourceCodeIndex { get; }
            private int RemovedCharacters { get; }
            private string InsertedText { get; }

            private int RemoveEnd {  get { return SourceCodeIndex + RemovedCharacters; } }
            public bool HasRemove {  get { return RemovedCharacters > 0; } }

            public Change(int changeIndex, int sourceCodeIndex, int removedCharacters, string insertedText)
            {
                ChangeIndex = changeIndex;
                SourceCodeIndex = sourceCodeIndex;
                RemovedCharacters = removedCharacters;
                InsertedText = insertedText;
            }

            public void Apply(StringBuilder text)
            {
                if (RemovedCharacters > 0)
                    text.Remove(SourceCodeIndex, RemovedCharacters);
                if (InsertedText != null)
                    text.Insert(SourceCodeIndex, InsertedText);
            }

            /// <summary>
            /// Maps an original index through this change. Indexes inside the removed range fall to
            /// its start, and later ones move left. An insert moves indexes after it, and moves an
            /// index exactly at it only when isEnd is true. For a remove of 3 and an insert of
            /// "abcd" at 10, index 15 becomes 16, and 11 becomes 10 as a start but 14 as an end.
            /// </summary>
            public void ApplyToSourceCodeIndex(ref int index, bool isEnd)
            {
                if (HasRemove && index > SourceCodeIndex)
                    index = Math.Max(SourceCodeIndex, index - RemovedCharacters);
                if (InsertedText != null && (index > SourceCodeIndex || (isEnd && index == SourceCodeIndex)))
                    index += InsertedText.Length;
            }

            public bool HasOverlappingRemoveWith(Change other)
            {
                // Bounds are inclusive, so removes that only touch also clash: 5 to 8 and 8 to 10
                // conflict.
                return HasRemove && other.HasRemove &&
                    other.SourceCodeIndex <= RemoveEnd && other.RemoveEnd >= SourceCodeIndex;
            }
        }

        private readonly CodeFile _codeFile;
        private readonly List<Change> _changes = new List<Change>();

        /// <summary>
        /// True after any recorded change, even an empty insert.
        /// </summary>
        public bool IsDirty { get { return _changes.Any(); } }

        public CodeFileUpdater(CodeFile codeFile)
        {
            _codeFile = codeFile;
        }

        private void AddChange(int sourceCodeIndex, int removedCharacters, string insertedText)
        {
            var change = new Change(_changes.Count, sourceCodeIndex, removedCharacters, insertedText);

            // Throws BelroDorException and records nothing when the new remove overlaps an earlier
            // one.
            if (change.HasRemove && _changes.Any(c => change.HasOverlappingRemoveWith(c)))
                throw new BelroDorException("Code file change does not support overlapping removes.");

            _changes.Add(change);
        }

        public void Insert(CodePosition position, string text)
        {
            AddChange(_codeFile.GetSourceCodeIndex(position), 0, text);
        }

        public void Remove(CodePosition position, int length)
        {
            AddChange(_codeFile.GetSourceCodeIndex(position), length, null);
        }

        public void Remove(CodeSpan span)
        {
            AddChange(_codeFile.GetSourceCodeIndex(span.Start), span.Length, null);
        }

        public void Replace(CodeSpan span, string text)
        {
            AddChange(_codeFile.GetSourceCodeIndex(span.Start), span.Length, text);
        }
        
        public void Replace(CodePosition position, int length, string text)
        {
            AddChange(_codeFile.GetSourceCodeIndex(position), length, text);
        }

        private IOrderedEnumerable<Change> GetOrderedChanges()
        {
            // Highest index first. At the same index, removes come before pure inserts, and later
            // additions before earlier ones. So inserts A then B at one index end up as "AB", and
            // a pure insert lands before replacement text at its index.
            return _changes
                .OrderByDescending(c => c.SourceCodeIndex)
                .ThenByDescending(c => c.HasRemove)
                .ThenByDescending(c => c.ChangeIndex);
        }

        public string GetUpdatedContent()
        {
            var text = new StringBuilder(_codeFile.SourceCode);

            foreach (var change in GetOrderedChanges())
                change.Apply(text);

            return text.ToString();
        }

        public string GetUpdatedContent(CodeSpan sourceCodeSpan)
        {
            // Maps both span ends through every change, then cuts the matching slice from a fully
            // rebuilt text.
            var startIndex = _codeFile.GetSourceCodeIndex(sourceCodeSpan.Start);
            var endIndex = _codeFile.GetSourceCodeIndex(sourceCodeSpan.End);

            foreach (var change in GetOrderedChanges())
            {
                change.ApplyToSourceCodeIndex(ref startIndex, false);
                change.ApplyToSourceCodeIndex(ref endIndex, true);
            }

            return GetUpdatedContent().Substring(startIndex, endIndex - startIndex);
        }

        public void InsertLineAfter(CodePosition position, string text)
        {
            var indent = _codeFile.GetIndent(position);
            var newLineText = _codeFile.GetNewLineText();
            // At line end the text goes on a new line below, using the line's indent and the
            // file's own line break. Otherwise the line is split: "  f(x)" at Colon 4 with text
            // "y" gives "  f(", "  y" and "  x)".
            if (_codeFile.IsAtLineEnd(position))
            {
                Insert(position, newLineText + indent + text);
            }
            else
            {
                Insert(position, newLineText + indent + text + newLineText + indent);
            }
        }

        public void InsertLineBefore(CodePosition position, string text)
        {
            var indent = _codeFile.GetIndent(position);
            var newLineText = _codeFile.GetNewLineText();
            // With only whitespace before the position, a whole indented line is inserted at
            // column 0 above it. Otherwise the line is split as in InsertLineAfter.
            if (_codeFile.IsAtLineStart(position))
            {
                Insert(new CodePosition(position.Line, 0), indent + text + newLineText);
            }
            else
            {
                Insert(position, newLineText + indent + text + newLineText + indent);
            }
        }
    }
}
