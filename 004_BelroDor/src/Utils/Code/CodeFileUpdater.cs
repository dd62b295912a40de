/*
 * Records inserts, removes and replaces as offsets into the unchanged source of a CodeFile,
 * converting each line and column position through GetSourceCodeIndex as the change is added.
 * Nothing touches the text until GetUpdatedContent copies the source and applies the changes from
 * the highest offset down, so offsets not yet applied stay valid. Overlapping removes are refused
 * when added, and the line helpers build their text from the file's indent and newline text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace BelroDor.Utils.Code
{
    /// <summary>
    /// Collects changes against the original source of a code file; the changes are applied
    /// (from the end of the source backwards) only when the updated content is asked for.
    /// </summary>
    public class CodeFileUpdater
    {
        private class Change
        {
            public int ChangeIndex { get; }
            public int SourceCodeIndex { get; }
            private int RemovedCharacters { get; }
            private string InsertedText { get; }
            private int RemoveEnd => SourceCodeIndex + RemovedCharacters;
            public bool HasRemove => RemovedCharacters > 0;

            public Change(int changeIndex, int sourceCodeIndex, int removedCharacters, string insertedText)
            {
                ChangeIndex = changeIndex;
                SourceCodeIndex = sourceCodeIndex;
                RemovedCharacters = removedCharacters;
                InsertedText = insertedText;
            }

            /// <summary>
            /// A replace is a remove followed by an insert at the same offset; a null text means a
            /// pure removal.
            /// </summary>
            public void Apply(StringBuilder text)
            {
                if (RemovedCharacters > 0)
                    text.Remove(SourceCodeIndex, RemovedCharacters);
                if (InsertedText != null)
                    text.Insert(SourceCodeIndex, InsertedText);
            }

            /// <summary>
            /// Ranges that merely touch count as overlapping: a remove of 3 at offset 5 ends at 8,
            /// and one starting at 8 gives 8 &lt;= 8 and 11 &gt;= 5, so both conflict. Inserts
            /// never conflict.
            /// </summary>
            public bool HasOverlappingRemoveWith(Change other)
            {
                return HasRemove && other.HasRemove &&
                    other.SourceCodeIndex <= RemoveEnd && other.RemoveEnd >= SourceCodeIndex;
            }
        }

        private readonly CodeFile _codeFile;
        private readonly List<Change> _changes = new List<Change>();

        public bool IsDirty => _changes.Any();

        public CodeFileUpdater(CodeFile codeFile)
        {
            _codeFile = codeFile;
        }

        private void AddChange(int sourceCodeIndex, int removedCharacters, string insertedText)
        {
            var change = new Change(_changes.Count, sourceCodeIndex, removedCharacters, insertedText);

            if (change.HasRemove && _changes.Any(c => change.HasOverlappingRemoveWith(c)))
                throw new BelroDorException("Code file change does not support overlapping removes.");

            _changes.Add(change);
        }

        public void Insert(CodePosition position, string text)
        {
            AddChange(_codeFile.GetSourceCodeIndex(position), 0, text);
        }

        public void Remove(CodeSpan span)
        {
            AddChange(_codeFile.GetSourceCodeIndex(span.Start), span.Length, null);
        }

        public void Replace(CodeSpan span, string text)
        {
            AddChange(_codeFile.GetSourceCodeIndex(span.Start), span.Length, text);
        }

        public string GetUpdatedContent()
        {
            var text = new StringBuilder(_codeFile.SourceCode);

            // At one offset, removes run before inserts, and later-recorded changes before earlier
            // ones (ChangeIndex is the recording order); each insert pushes the text already
            // inserted there to the right, so two inserts at the same position end up in recording
            // order.
            foreach (var change in _changes
                         .OrderByDescending(c => c.SourceCodeIndex)
                         .ThenByDescending(c => c.HasRemove)
                         .ThenByDescending(c => c.ChangeIndex))
                change.Apply(text);

            return text.ToString();
        }

        public void InsertLineAfter(CodePosition position, string text)
        {
            var indent = _codeFile.GetIndent(position);
            var newLineText = _codeFile.GetNewLineText();
            // At a line end the new line simply follows the position; mid-line, the rest of the
            // line is moved down to a fresh line with the same indent.
            if (_codeFile.IsAtLineEnd(position))
                Insert(position, newLineText + indent + text);
            else
                Insert(position, newLineText + indent + text + newLineText + indent);
        }

        public void InsertLineBefore(CodePosition position, string text)
        {
            var indent = _codeFile.GetIndent(position);
            var newLineText = _codeFile.GetNewLineText();
            // At a line start the text goes in at column 0 with the position's indent, leaving the
            // existing line intact below it.
            if (_codeFile.IsAtLineStart(position))
                Insert(new CodePosition(position.Line, 0), indent + text + newLineText);
            else
                Insert(position, newLineText + indent + text + newLineText + indent);
        }
    }
}
