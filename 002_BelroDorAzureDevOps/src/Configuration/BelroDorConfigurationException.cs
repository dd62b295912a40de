/*
 * Exception type the configuration checks throw for invalid settings, with an optional inner
 * exception for the underlying cause.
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
