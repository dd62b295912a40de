using System;
using System.Collections.Generic;

namespace BelroDor.Configuration
{
	public class PublishTestResultsConfiguration
	{
		/// <summary>
		/// The run comment and the result comment share the key "comment"; they are kept apart
		/// because they are looked up in separate dictionaries, TestRunSettings and
		/// TestResultSettings.
		/// </summary>
		public const string TestRunNameKey = "name";
		public const string TestRunCommentKey = "comment";
		public const string TestResultCommentKey = "comment";

		public AttachmentPublishType PublishAttachmentsForPassingTests { get; set; } = AttachmentPublishType.Files;

		public OnTestPointMissingHandling OnTestPointMissing { get; set; } = OnTestPointMissingHandling.Warning;

		public TestConfigurationConfiguration TestConfiguration { get; set; }

		public string TreatInconclusiveAs { get; set; }

		/// <summary>
		/// Can be used on non-parametrized documents to publish a test result if no test results were matched.
		/// </summary>
		public bool PublishEmptyResults { get; set; }

		/// <summary>
		/// Can be used to include not executed tests in the exported test results.
		/// </summary>
		public bool IncludeNotExecutedTests { get; set; }

		/// <summary>
		/// Specifies how to handle test cases that have both failures and passes.
		/// </summary>
		public FlakyTestOutcome FlakyTestOutcome { get; set; }

		[Obsolete("Use IncludeNotExecutedTests instead")]
		public bool? IgnoreNotExecutedTests { get; set; }

		[Obsolete("Use TestRunSettings/name instead")]
		public string RunName { get; set; }

		[Obsolete("Use TestRunSettings/comment instead")]
		public string RunComment { get; set; }

		[Obsolete("Use TestRunSettings/runType instead")]
		public TestRunType? RunType { get; set; }

		[Obsolete("Use TestResultSettings/comment instead")]
		public string TestResultComment { get; set; }

		public PublishTestResultsConfiguration()
		{
		}

		public TestResultConfiguration TestResult { get; set; } = new TestResultConfiguration();
		public TestSuiteConfiguration TestSuite { get; set; }

		/// <summary>
		/// Keys are matched case-insensitively, so "Name" and "name" refer to the same entry.
		/// </summary>
		public CaseInsensitiveKeyDictionary<object> TestRunSettings { get; set; } = new CaseInsensitiveKeyDictionary<object>();

		public CaseInsensitiveKeyDictionary<object> TestResultSettings { get; set; } = new CaseInsensitiveKeyDictionary<object>();

		/// <summary>
		/// The default value is an empty list.
		/// </summary>
		public List<string> Hierarchies { get; set; } = new List<string>();

		public bool DisablePipelineAssociation { get; set; }

		private void FixEmptyContainers()
		{
			if (TestResult == null)
			{
				TestResult = new TestResultConfiguration();
			}
			if (Hierarchies == null)
			{
				Hierarchies = new List<string>();
			}
		}

		public void CheckConfiguration(List<ConfigurationWarning> configurationWarnings)
		{
			// Fills in null containers first, because TestResult is dereferenced without a null
			// check below, for example after a config sets it to null explicitly.
			FixEmptyContainers();
			TestConfiguration?.CheckConfiguration();
			TestResult.CheckConfiguration();
			// Both flags are passed as false here; the test suite is optional, so a null one is
			// skipped.
			TestSuite?.CheckConfiguration(false, false);
		}
	}
}
