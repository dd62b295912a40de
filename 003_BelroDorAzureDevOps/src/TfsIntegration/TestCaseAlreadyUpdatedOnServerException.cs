/*
 * Exception with a fixed message for a test case that was already updated on the server. The
 * parameterless constructor passes a null inner exception.
 */
using BelroDor.AzureDevOps.Utils;

namespace BelroDor.AzureDevOps.TfsIntegration
{
    public class TestCaseAlreadyUpdatedOnServerException : BelroDorException
    {
        public TestCaseAlreadyUpdatedOnServerException()
            : this(null)
        {
        }

        public TestCaseAlreadyUpdatedOnServerException(System.Exception inner)
            : base("Test case already updated on server", inner)
        {
        }
    }
}
