/*
 * Test case as sent to and read from the V1 API. It carries identity and project key, descriptive
 * text, classification strings, labels and linked issues, custom fields keyed by string,
 * parameters, the test script, audit fields and version info. Value-type members are nullable, so
 * an unset value can be told apart from zero or false.
 */
using System;
using System.Collections.Generic;

namespace BelroDor.Integration.Jira.ZephyrScale.RestApiV1.Models
{
    public class TestCase
    {
        public string Key { get; set; }

        public string ProjectKey { get; set; }

        public string Name { get; set; }

        public string Precondition { get; set; }

        public string Objective { get; set; }

        public string Folder { get; set; }

        public string Status { get; set; }

        public string Priority { get; set; }

        public string Component { get; set; }

        public string Owner { get; set; }

        public long? EstimatedTime { get; set; }

        public string[] Labels { get; set; }

        public string[] IssueLinks { get; set; }

        public Dictionary<string, object> CustomFields { get; set; }

        public TestCaseParameters Parameters { get; set; }

        public TestCaseTestScript TestScript { get; set; }

        public DateTime? CreatedOn { get; set; }

        public string CreatedBy { get; set; }

        public DateTime? UpdatedOn { get; set; }

        public string UpdatedBy { get; set; }

        public int? MajorVersion { get; set; }

        public bool? LatestVersion { get; set; }
    }
}
