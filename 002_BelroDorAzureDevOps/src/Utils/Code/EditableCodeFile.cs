/*
 * Builds a CodeFile from a writable file's loaded content and pairs it with an updater bound to
 * itself. Edits accumulate in Updater, and Save writes the rebuilt text back only when something
 * changed.
 */
namespace BelroDor.AzureDevOps.Utils.Code
{
    public class EditableCodeFile : CodeFile
    {
        private readonly IWritableTextFile _writableTextFile;

        public CodeFileUpdater Updater { get; }
        public bool IsDirty { get { return Updater.IsDirty; } }
        public string FilePath { get { return _writableTextFile.FilePath; } }
        /// <summary>
        /// Reflects the file object's content, which contains the edits only after Save.
        /// </summary>
        public string UpdatedSourceCode { get { return _writableTextFile.FileContent; } }

        public EditableCodeFile(IWritableTextFile writableTextFile)
            :base(writableTextFile.FileContent)
        {
            _writableTextFile = writableTextFile;
            Updater = new CodeFileUpdater(this);
        }

        public void Save()
        {
            if (!IsDirty)
                return;

            // The text is rebuilt from the original content each time, so a second Save writes the
            // same result again.
            _writableTextFile.FileContent = Updater.GetUpdatedContent();
            _writableTextFile.Save();
        }

        public static EditableCodeFile Load(string codeFilePath)
        {
            var writableTextFile = new PreserveEncodingWritableTextFile();
            writableTextFile.Load(codeFilePath);
            return new EditableCodeFile(writableTextFile);
        }
    }
}
