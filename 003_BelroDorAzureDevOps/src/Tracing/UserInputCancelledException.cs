/*
 * Thrown when the user abandons an input prompt, with a fixed message.
 */
using BelroDor.AzureDevOps.Utils;

namespace BelroDor.AzureDevOps.Tracing
{
    public class UserInputCancelledException : BelroDorException
    {
        public UserInputCancelledException() : base("The user input was cancelled.")
        {
        }
    }
}
