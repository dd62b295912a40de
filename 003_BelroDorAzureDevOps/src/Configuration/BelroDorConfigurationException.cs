/*
 * Exception raised by the configuration checks when a rule fails; the second constructor keeps an
 * underlying cause as InnerException.
 */
using System;

namespace BelroDor.AzureDevOps.Configuration
{
    public class BelroDorConfigurationException : Exception
    {
        public BelroDorConfigurationException(string message) : base(message)
        {
        }

        public BelroDorConfigurationException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
