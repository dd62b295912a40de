/*
 * Exception for a test case that was already updated on the server. It carries error code
 * TestCaseAlreadyUpdatedOnServer and a fixed message, and the inner exception is optional.
 */
using BelroDor.Utils;
using System;

namespace BelroDor.Integration.TestCaseManagement
{
    public class TestCaseAlreadyUpdatedOnServerException : BelroDorIntegrationException
    {
        public TestCaseAlreadyUpdatedOnServerException() : this(null)
        {
        }

        public TestCaseAlreadyUpdatedOnServerException(Exception inner) : base(ErrorCode.TestCaseAlreadyUpdatedOnServer, "Test case already updated on server", inner)
        {
        }
    }
}
