/*
 * Prompts with the given message and returns the password that is read.
 */
namespace BelroDor.Tracing;

public interface IPasswordHelper
{
    string ReadPassword(string message);
}
