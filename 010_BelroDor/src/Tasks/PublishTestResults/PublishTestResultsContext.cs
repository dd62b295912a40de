/*
 * Holds the state shared by one publish run: the loaded test run, the chosen matcher, results
 * keyed by test case id, the considered cases, the test points and a skip counter. The constructor
 * registers the instance on the command context, which is how DisplayPublishDiagDetails later
 * reaches it.
 */
using JetBrains.Annotations;
using BelroDor.Integration;
using BelroDor.Integration.FieldUpdaters;
using BelroDor.Integration.TestExecution;
using BelroDor.PublishTestResults;
using BelroDor.Synchronization;
using BelroDor.Utils;
using System.Collections.Generic;
using BelroDor.PublishTestResults.Matchers;

namespace BelroDor.Tasks.PublishTestResults
{
    public class PublishTestResultContext : IPublishTestResultContext
    {
        public ICommandContext CommandContext { get; }
        public LocalTestRun LocalTestRun { get; set; }
        public IValuePlaceholderResolver ValuePlaceholderResolver { get; }
        public TestRunIdentifier TestRunId { get; set; }
        public string TestRunUrl { get; set; }
        public ITestRunnerResultMatcher TestRunnerResultMatcher { get; set; }
        /// <summary>
        /// Holds at most one entry per test case id. The match task rejects a second registration
        /// with its own error.
        /// </summary>
        [NotNull] public Dictionary<TestCaseIdentifier, TestCaseResultDetails> MatchedResults { get; } = new Dictionary<TestCaseIdentifier, TestCaseResultDetails>();

        [NotNull]
        public List<GenericTestRunAttachment> AttachmentsWithType { get; } = new List<GenericTestRunAttachment>();

        [NotNull]
        internal List<ConsideredLocalTestCase> ConsideredLocalTestCases
        {
            get;
            set;
        } = new List<ConsideredLocalTestCase>();

        /// <summary>
        /// Defaults to true. When on, a matched id missing from TestPoints is handled according to
        /// the onTestPointMissing setting.
        /// </summary>
        internal bool PerformTestPointValidation { get; set; } = true;

        [NotNull]
        public List<ITestPoint> TestPoints
        {
            get;
            set;
        } = new List<ITestPoint>();

        /// <summary>
        /// Incremented for both the Skip and the Warning handling of a missing test point.
        /// </summary>
        internal int FoundButSkippedBecauseNoTestPoint { get; set; }

        public PublishTestResultContext(ICommandContext context, [NotNull] IValuePlaceholderResolver valuePlaceholderResolver)
        {
            CommandContext = context;
            ValuePlaceholderResolver = valuePlaceholderResolver;
            context.AsCommandContext().PublishTestResultContext = this;
        }
    }

    public static class PublishTestResultContextExtensions
    {
        /// <summary>
        /// Casts to the concrete type and throws a BelroDorException with PublishTestContextInvalid
        /// for any other implementation, including null.
        /// </summary>
        public static PublishTestResultContext AsBelroDorContext(this IPublishTestResultContext context)
        {
            if (!(context is PublishTestResultContext syncContext))
            {
                throw new BelroDorException(ErrorCode.PublishTestContextInvalid, "The publish test results context is not an PublishTestResultContext.");
            }

            return syncContext;
        }
    }
}
