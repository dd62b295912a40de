/*
 * Test result statuses whose EnumMember values hold the wire strings; two of them differ from the
 * member names, with InProgress as "In Progress" and NotExecuted as "Not Executed".
 */
#nullable disable

using System.Runtime.Serialization;

namespace BelroDor.Integration.Jira.ZephyrScale.RestApiV1.Models
{
    public enum TestResultStatus
    {
        [EnumMember(Value = "Pass")]
        Pass,
        [EnumMember(Value = "Fail")]
        Fail,
        [EnumMember(Value = "Blocked")]
        Blocked,
        [EnumMember(Value = "In Progress")]
        InProgress,
        [EnumMember(Value = "Not Executed")]
        NotExecuted,
    }
}
