using System.Collections.Generic;
using BelroDor.AzureDevOps.Expressions;
using BelroDor.AzureDevOps.Parsing;
using BelroDor.AzureDevOps.Synchronization;

namespace BelroDor.AzureDevOps.Analyzing;

/// <summary>
/// In TagServices, GetTagData hides tags with known prefixes followed by a colon. GetLinkData drops
/// tags whose value is empty or not numeric or HTTP. GetAttachedFileData returns an empty array
/// when attachments are disabled.
/// </summary>
public interface ITagServices
{
    /// <summary>
    /// Read the test case link data from the tags.
    /// The data can be used by BelroDor to link the updated test case to the existing test case on Azure DevOps.
    /// </summary>
    /// <returns>A <see cref="TestCaseLink"/> based on the test case tags. This is null when no linking information exists.</returns>
    TestCaseLink GetTestCaseLinkFromTags(IEnumerable<ILocalTestCaseTag> tags);

    /// <summary>
    /// Get tag data (ignoring internal tags), that you want to synchronize with Test Case work items.
    /// </summary>
    /// <param name="localTestCase">The test case item, which has the tags.</param>
    /// <returns></returns>
    string[] GetTagData(ILocalTestCase localTestCase);

    /// <summary>
    /// Get BelroDor linkdata from the test case. You can use the specific values to define links during the synchronization.
    /// </summary>
    /// <param name="localTestCase">The test case item, which has the tags.</param>
    /// <returns></returns>
    LinkData[] GetLinkData(ILocalTestCase localTestCase);

    /// <summary>
    /// Determines the files that need to be attached to the test case.
    /// </summary>
    AttachedFileData[] GetAttachedFileData(ILocalTestCase scenarioLocalTestCase, LocalTestCaseAnalyzerArgs args);
}
