/*
 * Prompts with a message and returns the password text that was entered.
 */
namespace BelroDor.AzureDevOps.Tracing;

public interface IPasswordHelper
{
    string ReadPassword(string message);
}
