namespace BelroDor.MTM.Licensing
{
    /// <summary>
    /// A license type
    /// </summary>
    public enum LicenseType : byte
    {
        /// <summary>
        /// The license value has not been set
        /// </summary>
        Unknown,

        /// <summary>
        /// An unlicensed plugin - no purchase or evaluation action
        /// </summary>
        PluginOnly,

        /// <summary>
        /// A free evaluation
        /// </summary>
        FreeEvaluation,

        /// <summary>
        /// Unlicensed free use
        /// </summary>
        Free,

        /// <summary>
        /// A standard license
        /// </summary>
        Standard,

        /// <summary>
        /// An enterprise license
        /// </summary>
        Enterprise,

        /// <summary>
        /// A licensed evaluation
        /// </summary>
        Evaluation
    }
}
