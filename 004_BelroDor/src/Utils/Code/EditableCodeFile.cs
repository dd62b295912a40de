/*
 * Loads a text file into a CodeFile and attaches a CodeFileUpdater to it; Save writes the
 * updater's output back only when changes were recorded.
 */
using BelroDor.IO;

namespace BelroDor.Utils.Code
{
    public class EditableCodeFile : CodeFile
    {
        private readonly IWritableTextFile _writableTextFile;

        public CodeFileUpdater Updater { get; }
        public bool IsDirty => Updater.IsDirty;

        public EditableCodeFile(IWritableTextFile writableTextFile)
            : base(writableTextFile.FileContent)
        {
            _writableTextFile = writableTextFile;
            // The updater resolves offsets against the content passed to the base constructor at
            // load time.
            Updater = new CodeFileUpdater(this);
        }

        public void Save()
        {
            if (!IsDirty)
                return;

            _writableTextFile.FileContent = Updater.GetUpdatedContent();
            _writableTextFile.Save();
        }

        public static EditableCodeFile Load(string codeFilePath, IFileSystem fileSystem = null)
        {
            // Without a file system the shared FileSystem.Instance is used.
            var writableTextFile = new PreserveEncodingWritableTextFile(fileSystem ?? FileSystem.Instance);
            writableTextFile.Load(codeFilePath);
            return new EditableCodeFile(writableTextFile);
        }
    }
}
