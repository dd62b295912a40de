/*
 * Gives the test case this test point refers to.
 */
using BelroDor.Synchronization;

namespace BelroDor.Integration.TestExecution
{
    public interface ITestPoint
    {
        TestCaseIdentifier TestCaseIdentifier { get; }
    }
}
