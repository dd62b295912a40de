/*
 * Exception with a fixed message for a test case already updated on the server; the parameterless
 * constructor passes a null inner exception.
 */
using System;

namespace BelroDor.MTM.Interfaces.TfsIntegration
{
    public class TestCaseAlreadyUpdatedOnServerException : BelroDorException
    {
        public TestCaseAlreadyUpdatedOnServerException() : this(null)
        {
        }

        public TestCaseAlreadyUpdatedOnServerException(Exception inner) : base("Test case already updated on server", inner)
        {
        }
    }
}
