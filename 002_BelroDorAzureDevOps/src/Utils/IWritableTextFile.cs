/*
 * Editable text file: created with New or opened with Load, holding current and original content,
 * and written back by Save.
 */
using System.Text;

namespace BelroDor.AzureDevOps.Utils;

public interface IWritableTextFile
{
    bool IsInitialized { get; }

    string OriginalFileContent { get; }

    string FileContent { get; set; }

    string FilePath { get; }

    void New(string filePath, Encoding encoding = null);

    void Load(string filePath);

    void Save();
}
