/*
 * Integration exception with a fixed error code and message for a test case already updated on the
 * server; the parameterless form has no inner exception.
 */
using System;
using BelroDor.Utils;

namespace BelroDor.Integration.TestCaseManagement
{
    public class ManagedWorkItemAlreadyUpdatedOnServerException : BelroDorIntegrationException
    {
        public ManagedWorkItemAlreadyUpdatedOnServerException(Exception inner)
            : base(ErrorCode.ManagedWorkItemAlreadyUpdatedOnServerException, "Test case already updated on server", inner)
        {
        }

        public ManagedWorkItemAlreadyUpdatedOnServerException() : this(null)
        {
        }
    }
}
