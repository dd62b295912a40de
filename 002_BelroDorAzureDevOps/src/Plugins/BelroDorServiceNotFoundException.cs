/*
 * Raised when no registered service can process the given arguments. It keeps those arguments for
 * callers that report or inspect the failure.
 */
using BelroDor.AzureDevOps.Utils;

namespace BelroDor.AzureDevOps.Plugins
{
    public class BelroDorServiceNotFoundException : BelroDorException
    {
        public ServiceArgs Args { get; }

        public BelroDorServiceNotFoundException(string message, ServiceArgs args)
            : base(message)
        {
            Args = args;
        }
    }
}
