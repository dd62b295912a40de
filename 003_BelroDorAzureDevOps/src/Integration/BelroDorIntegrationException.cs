using System;
using BelroDor.AzureDevOps.Utils;

namespace BelroDor.AzureDevOps.Integration
{
    /// <summary>
    /// This class intends to encapsulate exceptions that are the result of an operation on an external integration service (such as TFS).
    /// The purpose of wrapping the exceptions is to normalize the exception handling regardless of the integration service and to avoid the integration
    /// service-specific exceptions in the code. However, there is an extra functionality that is handled somewhat unexpectedly:
    /// if the BelroDorIntegrationException does not have a message, but there is an inner exception, the inner exception behaves as an actual
    /// exception, it is not wrapped again.
    /// </summary>
    public class BelroDorIntegrationException : BelroDorException
    {
        /// <summary>
        /// Gets the flag that indicates whether only the inner exception should be cared for (no auto-wrapping needed).
        /// </summary>
        /// <value><c>true</c> if this instance is forwarder; otherwise, <c>false</c>.</value>
        public bool IsForwarder 
        {
            get { return Message == null && InnerException != null;  }
        }

        public BelroDorIntegrationException(string message) : base(message)
        {

        }

        public BelroDorIntegrationException(Exception inner) : base(null, inner)
        {
        }

        public BelroDorIntegrationException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    /// <summary>
    /// Business level exception that is the result of a test case being updated by another client concurrently.
    /// </summary>
    public class TestCaseAlreadyUpdatedOnServerException : BelroDorIntegrationException
    {
        /// <summary>
        /// Chains to the inner-exception constructor with null. The fixed message is kept, so
        /// IsForwarder is false.
        /// </summary>
        public TestCaseAlreadyUpdatedOnServerException() : this(null)
        {
        }

        /// <summary>
        /// Always carries a fixed non-null message, so this exception is never a forwarder even
        /// when an inner exception is given.
        /// </summary>
        public TestCaseAlreadyUpdatedOnServerException(Exception inner)
            : base("Test case already updated on server", inner)
        {
        }
    }
}
