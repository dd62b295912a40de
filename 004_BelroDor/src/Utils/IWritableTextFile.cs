using BelroDor.IO;
using BelroDor.Tracing;

namespace BelroDor.Utils;
/// <summary>
/// A text file kept in memory. Edits go to FileContent, and nothing is written to disk until Save
/// is called.
/// </summary>
public interface IWritableTextFile
{
    IFileSystem FileSystem { get; }

    /// <summary>
    /// True only after New or Load has been called. The content members are expected to be used
    /// only after that.
    /// </summary>
    bool IsInitialized { get; }

    /// <summary>
    /// Gets the original content when the file was loaded, or the content when the file was created as new. Use it 
    /// to determine if the content was updated compared to the initial content.
    /// </summary>
    string OriginalFileContent { get; }


    /// <summary>
    /// Current, possibly modified value of the content of the file.
    /// </summary>
    string FileContent { get; set; }

    /// <summary>
    /// The path given to New or Load.
    /// </summary>
    string FilePath { get; }

    /// <summary>
    /// Creates an in-memory project file, where <see cref="OriginalFileContent"/> and <see cref="FileContent"/>
    /// is empty. A file will be created on <see cref="Save"/> with the specified encoding (UTF8, without BOM if not specified).
    /// </summary>
    /// <exception cref="ErrorHandlingException"></exception>
    void New(string filePath, System.Text.Encoding encoding = null);

    /// <summary>
    /// Loads the content of the file, and detects file encoding automatically.
    /// </summary>
    /// <exception cref="ErrorHandlingException"></exception>
    void Load(string filePath);

    /// <summary>
    /// Saves the file, including the encoding.
    /// </summary>
    /// <exception cref="ErrorHandlingException"></exception>
    void Save();
}
