/*
 * Loads Cucumber Messages NDJSON results by handing the opened file to a
 * CucumberMessagesTransformer, using the file name without extension as the run name. The file is
 * opened read-only with FileShare.ReadWrite, so it can be read while another process still has it
 * open for writing. The using declaration disposes the stream once the transformer returns. An
 * InvalidOperationException from parsing becomes a BelroDorException that suggests the
 * cucumberJson format.
 */
using System;
using System.IO;
using BelroDor.PublishTestResults.CucumberMessages;
using BelroDor.Utils;
using IO = BelroDor.IO;

namespace BelroDor.PublishTestResults.Loaders
{
    public class CucumberMessagesNdjsonLoader : ITestResultLoader
    {
        public string ServiceDescription => "CucumberMessagesNdjson: Cucumber Messages NDJSON result";

        /// <summary>
        /// Same identifier string as CucumberJsonResultLoader, so both formats report one framework
        /// id.
        /// </summary>
        protected string TestFrameworkIdentifier => "executor://cucumber/json";

        public bool CanProcess(TestResultLoaderProviderArgs args)
        {
            // Requires the CucumberMessagesNdjson format and a .ndjson extension, in any case.
            return args.TestResultConfiguration.IsResultFormat("CucumberMessagesNdjson") && ".ndjson".Equals(IO.Path.GetExtension(args.TestResultFilePath), StringComparison.InvariantCultureIgnoreCase);
        }

        public LocalTestRun LoadTestResult(TestResultLoaderProviderArgs args)
        {
            string runName = IO.Path.GetFileNameWithoutExtension(args.TestResultFilePath);
            using var stream = args.CommandContext.FileSystem.File.Open(args.TestResultFilePath,
                FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return LoadTestResultFromStream(stream, runName);
        }

        protected internal virtual LocalTestRun LoadTestResultFromStream(Stream stream, string runName)
        {
            var transformer = CreateCucumberMessagesTransformer();
            try
            {
                return transformer.ToLocalTestRun(stream, runName);

            }
            catch (InvalidOperationException invalidOperationException)
            {
                throw new BelroDorException(ErrorCode.CucumberMessagesResultUnableToParseResultFile,
                    "Invalid cucumber messages result format. Consider 'cucumberJson' format for legacy Cucumber JSON files.",
                    invalidOperationException);
            }
        }

        /// <summary>
        /// Virtual factory, so a subclass can supply a different transformer to
        /// LoadTestResultFromStream.
        /// </summary>
        protected virtual CucumberMessagesTransformer CreateCucumberMessagesTransformer()
        {
            return new CucumberMessagesTransformer();
        }
    }
}
