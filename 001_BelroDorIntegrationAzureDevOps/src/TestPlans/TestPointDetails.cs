/*
 * Holds what is known about one Azure DevOps test point and its test case, and parses the test
 * case's steps XML into test actions on demand. Assigning StepsXml replaces a lazy parser, so
 * parsing happens at most once per assigned value, on the first GetTestActions call. An extension
 * method casts the general test point interface back to this type.
 */
using Microsoft.TeamFoundation.TestManagement.WebApi;
using BelroDor.Integration.TestExecution;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using BelroDor.Synchronization;
using BelroDor.Utils;

namespace BelroDor.Integration.AzureDevOps.TestPlans
{
    /// <summary>
    /// Contains meta data about an ADO Test Point and its associated Test Case
    /// </summary>
    public class TestPointDetails : ITestPoint
    {
        private Lazy<ITestAction[]> _testActions;
        private string _stepsXml;

        public int PointId { get; set; }
        public int TestSuiteId { get; set; }
        public TestCaseIdentifier TestCaseIdentifier { get; set; }
        public int TestCaseRevision { get; set; }

        public string TestCaseTitle { get; set; }

        /// <summary>
        /// The XMl describing the test case steps
        /// </summary>
        public string StepsXml
        {
            get => this._stepsXml;

            set
            {
                this._stepsXml = value;
                // A fresh Lazy on every assignment keeps the cached actions in step with the
                // current XML.
                this._testActions = new Lazy<ITestAction[]>(this.LoadTestActions);
            }
        }

        /// <summary>
        /// Automation settings information
        /// </summary>
        public AutomationSettings AutomationSettings { get; set; }

        /// <summary>
        /// Returns null when StepsXml was never set, because no Lazy exists yet.
        /// </summary>
        public ITestAction[] GetTestActions() => this._testActions?.Value;

        private ITestAction[] LoadTestActions()
        {
            // Text that is empty, or that does not begin with '<' after leading whitespace, is
            // treated as having no steps and gives null instead of a parse error.
            if (string.IsNullOrEmpty(this.StepsXml) || !this.StepsXml.TrimStart().StartsWith("<"))
            {
                return null;
            }

            try
            {
                var testBase = new TestBaseHelper().Create();
                testBase.LoadActions(this.StepsXml, new List<TestAttachmentLink>());
                return testBase.Actions.ToArray();
            }
            catch
            {
                // Any parse failure also yields null, so callers see malformed XML the same way as
                // missing steps.
                return null;
            }
        }
    }

    public static class TestPointDetailsExtensions
    {
        public static TestPointDetails AsAdo(this ITestPoint testPoint)
        {
            // A null test point also fails the type pattern, so it gets the same exception.
            if (!(testPoint is TestPointDetails tpd))
            {
                throw new BelroDorException(ErrorCode.AzureDevOpsTestPointNotAdoTestPointDetails, "The test point is not a TestPointDetails.");
            }
            return tpd;
        }
    }
}
