namespace BelroDor.MTM.Licensing
{
    /// <summary>
    /// A licensed product
    /// </summary>
    public enum LicenseProduct : byte
    {
        /// <summary>
        /// The license value has not been set
        /// </summary>
        Unknown,

        /// <summary>
        /// BelroDor for MTM
        /// </summary>
        BelroDorForMtm
    }
}
