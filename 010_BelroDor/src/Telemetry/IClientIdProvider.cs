/*
 * Provides client and session identifiers, with a settable base folder.
 */
namespace BelroDor.Telemetry
{
    public interface IClientIdProvider
    {
        string GetClientId();
        string GetSessionId();
        void SetBaseFolder(string baseFolder);
    }
}
