/*
 * Contract for a text file opened with New or Load, edited through FileContent and written with
 * Save; New takes an optional encoding, null by default.
 */
using System.Text;

namespace BelroDor.AzureDevOps.Synchronizer.Parsing
{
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
}
