namespace BelroDor.AzureDevOps.TfsIntegration
{
    /// <summary>
    /// Numeric values follow the server's major version numbers; the hosted service uses 100, so it
    /// compares higher than any on-premises release.
    /// </summary>
    public enum AdoServerVersion
    {
        /// <summary>
        /// Not checked yet or not identified.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// TFS 2017
        /// </summary>
        Tfs2017 = 15,

        /// <summary>
        /// TFS 2018
        /// </summary>
        Tfs2018 = 16,

        /// <summary>
        /// Azure DevOps Server 2019
        /// </summary>
        Ado2019 = 17,

        /// <summary>
        /// Azure DevOps Server 2020
        /// </summary>
        Ado2020 = 18,

        /// <summary>
        /// Azure DevOps Server 2022
        /// </summary>
        Ado2022 = 19,

        /// <summary>
        /// AZURE DevOps service
        /// </summary>
        Ado = 100
    }
}
