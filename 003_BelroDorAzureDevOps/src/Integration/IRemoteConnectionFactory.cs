namespace BelroDor.AzureDevOps.Integration
{
    /// <summary>
    /// Factory to connect to a remote instance of TFS/AZDO or Jira instance
    /// </summary>
    public interface IRemoteConnectionFactory
    {
        /// <summary>
        /// open a remote connection based on the <see cref="SyncSettings" />
        /// </summary>
        /// <returns>the remote connection</returns>
        IRemoteConnection OpenRemoteConnection();
    }
}
