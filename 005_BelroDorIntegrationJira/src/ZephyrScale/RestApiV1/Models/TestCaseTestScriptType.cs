/*
 * Test script kinds; each EnumMember attribute gives the upper-case string that serializers
 * honoring it write and read.
 */
#nullable disable

using System.Runtime.Serialization;

namespace BelroDor.Integration.Jira.ZephyrScale.RestApiV1.Models
{
    public enum TestCaseTestScriptType
    {
        [EnumMember(Value = "STEP_BY_STEP")]
        StepByStep,
        [EnumMember(Value = "BDD")]
        BDD,
        [EnumMember(Value = "PLAIN_TEXT")]
        PlainText,
    }
}
