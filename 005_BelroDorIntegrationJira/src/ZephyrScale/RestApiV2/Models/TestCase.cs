/*
 * Test case as returned by the V2 API. Here project, component, priority, status, folder and owner
 * are references, where the V1 model holds plain strings, and the test script is only a link.
 * CreatedOn is not nullable, so when the value is absent it stays at default(DateTime).
 */
using System;
using System.Collections.Generic;

namespace BelroDor.Integration.Jira.ZephyrScale.RestApiV2.Models
{
    public class TestCase
    {
        public long Id { get; set; }

        public string Key { get; set; }

        public string Name { get; set; }

        public ProjectLink Project { get; set; }

        public DateTime CreatedOn { get; set; }
        
        public string Objective { get; set; }

        public string Precondition { get; set; }

        public long? EstimatedTime { get; set; }

        public string[] Labels { get; set; }

        public JiraComponent Component { get; set; }

        public PriorityLink Priority { get; set; }

        public StatusLink Status { get; set; }

        public FolderLink Folder { get; set; }

        public JiraUserLink Owner { get; set; }

        public TestCaseTestScriptLink TestScript { get; set; }

        public Dictionary<string, object> CustomFields { get; set; }

        public TestCaseLinkList Links { get; set; }
    }
}
