/*
 * States of a test case update; Undefined is the default value.
 */
namespace BelroDor.Integration.FieldUpdaters
{
    public enum TestCaseUpdateState
    {
        Undefined,
        Created,
        Updated,
        UpToDate
    }
}
