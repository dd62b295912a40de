/*
 * Contract that prompts with a message and returns the entered password.
 */
namespace BelroDor.AzureDevOps.Synchronizer.Tracing
{
    public interface IPasswordHelper
    {
        string ReadPassword(string message);
    }
}
