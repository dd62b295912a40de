/*
 * Parses CSV text into rows keyed by header name. ParseFile loads the text through the injected
 * file system and passes it to ParseFileLines, which drives a private CsvReader. The reader walks
 * the string one cell at a time and tracks its position, physical line number and record number.
 * The first record becomes the headers unless the caller supplies them. Each later record must
 * have exactly as many cells as there are headers, and it becomes an immutable sorted dictionary
 * with two extra entries for its line and record number. IgnoreEmptyLines and TrimCells are copied
 * into the reader when parsing starts.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text;
using BelroDor.IO;

namespace BelroDor.Utils
{
    public class CsvParser
    {
        private readonly IFileSystem _fileSystem;

        /// <summary>
        /// The CSV record column name containing the record line number (starting with 1).
        /// </summary>
        public const string LineNoColumn = "__lineno";

        /// <summary>
        /// The CSV record column name containing the record number (starting with 1, excluding empty lines).
        /// </summary>
        public const string RecordNoColumn = "__recordno";

        public CsvParser(IFileSystem fileSystem)
        {
            _fileSystem = fileSystem;
            // Both options default to on. Changing them affects only later ParseFile or
            // ParseFileLines calls.
            IgnoreEmptyLines = true;
            TrimCells = true;
        }

        public bool IgnoreEmptyLines { get; set; }
        public bool TrimCells { get; set; }
        /// <summary>
        /// Any read failure is rethrown as a BelroDorException with its own error code, with the
        /// original kept as the inner exception.
        /// </summary>
        public CsvFile ParseFile(string csvFilePath, string[] headers = null)
        {
            string fileLines;
            try
            {
                fileLines = _fileSystem.File.ReadAllText(csvFilePath);
            }
            catch (Exception ex)
            {
                throw new BelroDorException(ErrorCode.CsvParserUnableToLoadFile, $"Unable to load file '{csvFilePath}': " + ex.Message, ex);
            }
            return ParseFileLines(fileLines, headers);
        }

        public CsvFile ParseFileLines(string csvFileLines, string[] headers = null)
        {
            var reader = new CsvReader(csvFileLines, IgnoreEmptyLines, TrimCells);

            // When no headers are supplied, the first non-skipped record is consumed as the header
            // row.
            if (headers == null)
                headers = reader.ReadLine();

            // Input with no records (an empty string, or only blank lines while IgnoreEmptyLines
            // is set) gives an empty file instead of an error.
            if (headers == null)
                return new CsvFile(Array.Empty<string>(), Array.Empty<ImmutableSortedDictionary<string, string>>());

            // Caller-supplied headers are checked for uniqueness as well as headers read from the
            // text.
            if (headers.Length != headers.Distinct().Count())
                throw new BelroDorException(ErrorCode.CsvParserNonUniqueHeader, "CSV file must contain unique header names.");

            reader.ResetRecordNo();
            List<ImmutableSortedDictionary<string,string>> rows=new List<ImmutableSortedDictionary<string, string>>();
            while (true)
            {
                var cells = reader.ReadLine();
                if (cells == null)
                    break;

                // If a quoted cell spans several lines, LineNo here is the record's last physical
                // line.
                if (cells.Length != headers.Length)
                    throw new BelroDorException(ErrorCode.CsvParserWrongCellCount, $"CSV record #{reader.RecordNo} (line {reader.LineNo}) contains {cells.Length} cells, but it must contain {headers.Length} cells.");

                var row = Enumerable.Range(0, headers.Length).Select(i => new {Key = headers[i], Value = cells[i]})
                    .Append(new {Key = LineNoColumn, Value = reader.LineNo.ToString()})
                    .Append(new {Key = RecordNoColumn, Value = reader.RecordNo.ToString()})
                    .ToImmutableSortedDictionary(item => item.Key, item => item.Value);
                rows.Add(row);
            }

            return new CsvFile(headers, rows.ToArray());
        }

        #region File

        /// <summary>
        /// Immutable result of a parse. The constructor rejects null headers or rows.
        /// </summary>
        public class CsvFile
        {
            public CsvFile(string[] headers, ImmutableSortedDictionary<string,string>[] rows)
            {
                Headers = headers ?? throw new ArgumentNullException(nameof(headers));
                Rows = rows ?? throw new ArgumentNullException(nameof(rows));
            }

            public string[] Headers { get; }
            /// <summary>
            /// Counts only the headers; each row dictionary also holds the two added line and
            /// record entries.
            /// </summary>
            public int ColumnCount => Headers.Length;

            public ImmutableSortedDictionary<string,string>[] Rows { get; }
        }

        #endregion


        #region Reader

        /// <summary>
        /// Single-pass cursor over the whole text. _position only moves forward, and each ReadLine
        /// returns the cells of one record or null once the text is used up.
        /// </summary>
        private class CsvReader
        {
            private readonly string _fileContent;
            private readonly bool _ignoreEmptyLines;
            private readonly bool _trimCells;
            private int _lineNo;
            private int _position;
            /// <summary>
            /// Pending empty cell: it is set when a comma is followed by a line break or the end of
            /// the text, so "a,\n" gives ["a", ""] rather than ["a"].
            /// </summary>
            private bool _flushEmptyCell;

            private readonly List<string> _cells;

            public CsvReader(string _fileContent, bool _ignoreEmptyLines, bool _trimCells)
            {
                this._fileContent = _fileContent;
                this._ignoreEmptyLines = _ignoreEmptyLines;
                this._trimCells = _trimCells;
                // The list is reused for every record; ReadLine returns a fresh array copy of it.
                _cells = new List<string>(4);
            }

            public int LineNo => _lineNo;

            public int RecordNo { get; private set;
            }

            public string[] ReadLine()
            {
                // Because a record's trailing line break is consumed with it, text ending in "\n"
                // yields no extra empty record.
                if (_position == _fileContent.Length)
                    return null;

                // Counting starts before reading, so the first line is 1, and skipped blank lines
                // still advance the count.
                _lineNo++;

                _cells.Clear();
                // Skipping leading spaces and tabs turns whitespace-only lines into empty ones,
                // and it lets a quote after leading blanks open a quoted cell.
                if (_ignoreEmptyLines)
                    ReadLeadingWhitespaces();

                // ReadCell returns null at a line break, which it consumes, or at the end of the
                // text.
                while (true)
                {
                    var cellValue = ReadCell();
                    if (cellValue == null)
                        break;
                    _cells.Add(cellValue);
                }

                // Empty lines are skipped by reading the next line. They raise LineNo but not
                // RecordNo. With IgnoreEmptyLines off, an empty line comes back as an empty array
                // and counts as a record.
                if (_cells.Count == 0 && _ignoreEmptyLines)
                    return ReadLine();

                // RecordNo counts every returned record, including a header row read from the
                // text.
                RecordNo++;
                return _cells.ToArray();
            }

            private void ReadLeadingWhitespaces()
            {
                while (_position < _fileContent.Length && (_fileContent[_position] == ' ' || _fileContent[_position] == '\t'))
                {
                    _position++;
                }
            }

            private string ReadCell()
            {
                // Consumes the comma. If nothing but a line break or the end of the text follows,
                // the next call must still report one empty cell.
                void HandleComma()
                {
                    _position++;

                    // Handle case like '...,' or '...,\r' or '...,\n' - there is an empty cell after comma.
                    if (_position == _fileContent.Length || _fileContent[_position] == '\r' || _fileContent[_position] == '\n')
                        _flushEmptyCell = true;
                }

                if (_flushEmptyCell)
                {
                    _flushEmptyCell = false;
                    return string.Empty;
                }

                if (_position == _fileContent.Length)
                    return null;

                switch (_fileContent[_position])
                {
                    // "\r\n" is consumed as a single break, and a lone "\r" or "\n" is also
                    // accepted.
                    case '\r':
                        if (_position + 1 < _fileContent.Length && _fileContent[_position + 1] == '\n')
                            _position++;
                        _position++;
                        return null;

                    case '\n':
                        _position++;
                        return null;

                    // A cell is quoted only when the quote is its first character. After a comma a
                    // space comes first, so ' "b"' takes the unquoted branch and keeps its quotes.
                    // Quoted content is never trimmed.
                    case '"': // Quoted cell.
                        _position++;
                        var result = new StringBuilder();

                        int nextQuotePosition;
                        while (true)
                        {
                            nextQuotePosition = _fileContent.IndexOf('"', _position);
                            if (nextQuotePosition < 0)
                                throw new BelroDorException(ErrorCode.CsvParserInvalidCell, $"Invalid cell in line {_lineNo}: No closing quote found.");

                            result.Append(_fileContent, _position, nextQuotePosition - _position);
                            _position = nextQuotePosition + 1;
                            // A doubled quote is an escaped quote, so "a""b" yields a"b and
                            // scanning continues for the real closing quote.
                            if (_position < _fileContent.Length && _fileContent[_position] == '"')
                            {
                                result.Append('"');
                                _position++;
                                continue;
                            }

                            break;
                        }

                        if (_position < _fileContent.Length && _fileContent[_position] == ',')
                            HandleComma();

                        var resultStr = result.ToString();
                        // Line breaks inside the quoted value are added to the line count so later
                        // line numbers stay correct.
                        _lineNo += resultStr.Count(c => c == '\n');

                        return resultStr;

                    // A comma at the start of a cell means an empty cell: ",a" gives ["", "a"].
                    case ',':
                        HandleComma();
                        return string.Empty;

                    default:
                        {
                            // An unquoted cell runs to the next comma or line break, or to the end
                            // of the text. Quote characters inside it are kept as they are.
                            var cellEndPosition = _fileContent.IndexOfAny(new[] {',', '\r', '\n'}, _position);
                            if (cellEndPosition < 0)
                                cellEndPosition = _fileContent.Length;

                            var cell = _fileContent.Substring(_position, cellEndPosition-_position);
                            _position = cellEndPosition;
                            if (_position < _fileContent.Length && _fileContent[_position] == ',')
                                HandleComma();

                            if (_trimCells)
                                return cell.Trim();

                            return cell;
                        }
                }
            }

            public void ResetRecordNo()
            {
                RecordNo = 0;
            }
        }

        #endregion
    }
}
