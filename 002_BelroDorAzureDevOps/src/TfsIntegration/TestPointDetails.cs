/*
 * Holds test point data and parses the steps XML into test actions lazily, once for each XML value
 * assigned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.TeamFoundation.TestManagement.WebApi;
using BelroDor.AzureDevOps.Synchronization;
using BelroDor.AzureDevOps.TfsIntegration.Diff;

namespace BelroDor.AzureDevOps.TfsIntegration
{
    public class TestPointDetails
    {
        /// <summary>
        /// Replaced on every StepsXml assignment, so a cached parse never outlives the XML it was
        /// built from.
        /// </summary>
        private Lazy<ITestAction[]> _testActions;
        private string _stepsXml;

        public int PointId { get; set; }
        public int TestSuiteId { get; set; }
        public TestCaseIdentifier TestCaseIdentifier { get; set; }
        /// <summary>
        /// Read through TestCaseIdentifier, so that property must be set first.
        /// </summary>
        public int TestCaseId { get { return TestCaseIdentifier.GetExistingNumericId(); } }
        public int TestCaseRevision { get; set; }
        public string TestCaseTitle { get; set; }
        public string StepsXml {
            get
            {
                return _stepsXml;
            }
            set
            {
                _stepsXml = value;
                _testActions = new Lazy<ITestAction[]>(LoadTestActions);
            }
        }
        public AutomationSettings AutomationSettings { get; set; }


        /// <summary>
        /// Returns null in four cases: StepsXml was never assigned, it is empty, it does not start
        /// with '&lt;', or parsing throws.
        /// </summary>
        public ITestAction[] GetTestActions()
        {
            return _testActions?.Value;
        }

        private ITestAction[] LoadTestActions()
        {
            // Leading whitespace is ignored, so "  <steps>" is still parsed. Plain text returns
            // null without any parse attempt.
            if (string.IsNullOrEmpty(StepsXml) || !StepsXml.TrimStart().StartsWith("<"))
                return null;

            try
            {
                var testBase = new TestBaseHelper().Create();
                testBase.LoadActions(StepsXml, new List<TestAttachmentLink>());
                return testBase.Actions.ToArray();
            }
            catch
            { }

            return null;
        }
    }
}
