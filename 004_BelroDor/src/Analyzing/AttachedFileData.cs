namespace BelroDor.Analyzing
{
    /// <summary>
    /// Describes one file to attach to a remote test case; the properties are plain strings and are
    /// not checked here.
    /// </summary>
    public class AttachedFileData
    {
        public string Name { get; set; }
        /// <summary>
        /// The label of the attached file. 
        /// Use the extension log in the end to specify the file type in title. Example: WebTesting.log
        /// </summary>
        public string Label { get; set; }
        /// <summary>
        /// Checksum of the file.
        /// </summary>
        public string FileChecksum { get; set; }
        /// <summary>
        /// The local path to the file to upload
        /// </summary>
        public string FilePath { get; set; }
        /// <summary>
        /// The target url of the attached file. 
        /// Usually this is empty unless you use special URL that leads to a custom site
        /// </summary>
        public string TargetUrl { get; set; }
    }
}
