/*
 * Integer task levels: AfterMain is -1, Main 0, then Server 1 up to AuxiliarySub at 5, each one
 * above the previous.
 */
namespace BelroDor.Tasks.Infrastructure
{
    public static class TaskLevels
    {
        public const int AfterMain = -1;

        public const int Main = 0;

        public const int Server = 1;

        public const int Project = Server + 1;

        public const int SourceDocument = Project + 1;

        public const int LocalArtifact = SourceDocument + 1;

        public const int AuxiliarySub = LocalArtifact + 1;
    }
}
