using System.Collections.Generic;
using TechTalk.SpecFlow.Generator.Interfaces;

namespace BelroDor.MTM.Interfaces
{
    /// <summary>
    /// SpecFlow project interface
    /// </summary>
    public interface IBddProject
    {
        /// <summary>
        /// The feature files of the project
        /// </summary>
        IEnumerable<FeatureFileInput> FeatureFiles { get; }

        /// <summary>
        /// SpecFlowPlus Excel object model is enabled
        /// </summary>
        bool UsesSpecFlowPlusExcel { get; }

        /// <summary>
        /// This is a SpecFlow project
        /// </summary>
        bool IsSpecFlowProject { get; }

        /// <summary>
        /// The project folder
        /// </summary>
        string ProjectFolder { get; }

        /// <summary>
        /// SpecFlowPlus Runner is enabled
        /// </summary>
        bool UsesSpecFlowPlusRunner { get; }

        /// <summary>
        /// Convert project relative path into a full path
        /// </summary>
        /// <param name="projectRelativePath">The project relative path to convert into a full path</param>
        /// <returns>A full path</returns>
        string GetFullPath(string projectRelativePath);
    }
}
