/*
 * Flag set of test runners; the 256 bit is EnterpriseTestRunnerFlag, and Description attributes
 * supply display names for some runners.
 */
using System;
using System.ComponentModel;

namespace BelroDor.AzureDevOps.Synchronizer.PublishTestResults
{
    [Flags]
    public enum TestRunner
    {
        Unknown = 0,
        MsTest = 1,
        XUnit = 2,
        NUnit = 4,

        /// <summary>
        /// 264 = 256 + 8, so SpecRun &amp; EnterpriseTestRunnerFlag is nonzero; Hiptest (272 = 256
        /// + 16) likewise carries that bit.
        /// </summary>
        [Description("SpecFlow+ Runner (SpecRun)")] SpecRun = 256 + 8,

        [Description("SmartBear Hiptest")] Hiptest = 256 + 16,

        EnterpriseTestRunnerFlag = 256,

        [Description("Behave (Python)")] PythonBehave = 32,

        [Description("Cucumber Java")] CucumberJava = 64,

        [Description("PyTest-BDD (Python)")] PyTestBdd = 128
    }
}
