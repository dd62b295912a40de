/*
 * Carries what a loader needs to pick and read one result file: the command context from the base
 * class, the result configuration, and the result source. The file path is not stored. It is
 * resolved from the source through the context's file system on every access.
 */
using BelroDor.Configuration;
using BelroDor.Plugins;
using BelroDor.Synchronization;

namespace BelroDor.PublishTestResults.Loaders
{
    public class TestResultLoaderProviderArgs : ServiceArgs
    {
        public TestResultConfiguration TestResultConfiguration { get; }

        public TestResultSource TestResultSource { get; }
        public string TestResultFilePath => TestResultSourceExtensions.AsPath(TestResultSource, CommandContext.FileSystem);

        /// <summary>
        /// A plain path is wrapped in a TestResultSource with base folder ".", so it is resolved
        /// relative to the current folder.
        /// </summary>
        public TestResultLoaderProviderArgs(ICommandContext commandContext, TestResultConfiguration testResultConfiguration, string testResultFilePath) :
            this(commandContext, testResultConfiguration, new TestResultSource() { Value = testResultFilePath, BaseFolder = "." })
        {
        }
        public TestResultLoaderProviderArgs(ICommandContext commandContext, TestResultConfiguration testResultConfiguration, TestResultSource testResultSource) : base(commandContext)
        {
            TestResultConfiguration = testResultConfiguration;
            TestResultSource = testResultSource;
        }

        public override string GetDescription()
        {
            // Used in messages. Reading TestResultFilePath here resolves the path again.
            return $"{TestResultConfiguration.ResultFormat} file ('{TestResultFilePath}')";
        }
    }
}
