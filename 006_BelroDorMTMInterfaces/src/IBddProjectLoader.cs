namespace BelroDor.MTM.Interfaces
{
    /// <summary>
    /// SpecFlow project loader class
    /// </summary>
    public interface IBddProjectLoader
    {
        /// <summary>
        /// Loads a SpecFlow project
        /// </summary>
        /// <returns>The SpecFlow project</returns>
        IBddProject LoadProject();
    }
}
