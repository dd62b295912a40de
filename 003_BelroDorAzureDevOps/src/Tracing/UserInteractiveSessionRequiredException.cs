/*
 * Raised when an operation needs keyboard input but the console is not interactive, as
 * InteractiveConsole.ReadKey does.
 */
using BelroDor.AzureDevOps.Configuration;
using BelroDor.AzureDevOps.Integration;
using BelroDor.AzureDevOps.Utils;

namespace BelroDor.AzureDevOps.Tracing
{
    public class UserInteractiveSessionRequiredException : BelroDorException
    {
        /// <summary>
        /// Public so other messages can append the same redirection and Docker advice.
        /// </summary>
        public const string HintText = "Make sure you do not redirect standard input and output for this operation. When using BelroDor from Docker, please specify the '-it' option for 'docker run'.";

        public UserInteractiveSessionRequiredException() : base("This operation requires a user interactive session. " + HintText)
        {
        }

        public UserInteractiveSessionRequiredException(string message) : base(message)
        {
        }
    }
}
