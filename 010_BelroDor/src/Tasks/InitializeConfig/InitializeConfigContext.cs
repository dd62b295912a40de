/*
 * Holds mutable state shared by the configuration wizard's steps. Earlier steps fill properties,
 * such as ProjectUrl, that the connection check and the written file read later.
 */
using BelroDor.Configuration;

namespace BelroDor.Tasks.InitializeConfig
{
    public class InitializeConfigContext
    {
        public string? ProjectUrl { get; set; }
        public string? UserName { get; set; }
        public bool SaveUserName => false;
        public string? ConfigFilePath { get; set; }
        public bool CredentialsResolvedFromUserConfig { get; set; }
        public bool SaveCredentialsToUserConfig { get; set; }
        public BelroDorProduct Product { get; set; }
        public JiraTcmSolution JiraTcmSolution { get; set; }
        public string? JiraTestCaseIssueTypeName { get; set; }
        public string? JiraCustomStepsFieldName { get; set; }
        /// <summary>
        /// Clone of the remote settings taken on the first connection check and restored before
        /// each retry.
        /// </summary>
        public RemoteConfiguration? InitialConnectSettings { get; set; }
    }
}
