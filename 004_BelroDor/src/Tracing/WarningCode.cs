namespace BelroDor.Tracing;

/// <summary>
/// Warning numbers start at 5000. Members without a value take the previous value plus one, so
/// adding or moving a member changes the numbers of all that follow.
/// </summary>
public enum WarningCode
{

    /// <summary>
    /// Unknown/generic warning: for internal use
    /// </summary>
    Unknown = 5000,

    /// <summary>
    /// 5001.
    /// </summary>
    ToDo = 5001,

    /// <summary>
    /// Generic codes run from 5010 to 5013.
    /// </summary>
    Unspecified = 5010,

    /// <summary>
    /// The warning is reported by a plugin.
    /// </summary>
    PluginWarning = 5011,

    /// <summary>
    /// The warning is concerning the configuration. The message must explain what exactly the warning issue is.
    /// </summary>
    ConfigurationWarning = 5012,

    /// <summary>
    /// Issues related to current test run (e.g. why a result was skipped and not published).
    /// </summary>
    TestWarning = 5013,

    #region ADO warnings
    /// <summary>
    /// A clone operation is cancelled as source test plan and clone destination test plan are in different project. To clone 
    /// a test case from a test suite into another test suit, they must be in the same team project.
    /// </summary>
    AdoCloneDestinationPlanIsInOtherProject = 5100,

    /// <summary>
    /// SpecFlow cannot detect a test case in the source test suite which which cloned to the destination test suite.
    /// </summary>
    AdoCloneNoTestCaseCloneFound = 5101,

    /// <summary>
    /// When processing test parameters, there are some invalid rows that are discarded.
    /// </summary>
    AdoInvalidParameterData,

    /// <summary>
    /// In an automated test run you should specify the build, otherwise the results cannot be processed in ADO.
    /// </summary>
    AdoManualRunFromPipeline,

    /// <summary>
    /// TFS REST API server requires TLS but there were TLS certificate errors. Use then pat authentication instead.
    /// </summary>
    AdoSslPolicyErrors,

    /// <summary>
    /// After AdoInvalidParameterData at 5102, this is 5105, and the next member is 5106.
    /// </summary>
    AdoUnableToUploadAttachment,

    ConfigKnownRemoteWithSuite,
    #endregion

    #region Jira warnings
    /// <summary>
    /// SpecFlow cannot create Automation Type (Multi-line content) and Automation Script (Multi-line content) fields, because 
    /// a field with the same name and type already exists.
    /// </summary>
    JiraCustomFieldNotFound,

    /// <summary>
    /// Because the max field length of 32K Jira exceeded, SpecFlow takes the first 32k and appends the full script to the TestCase 
    /// in Jira as an attachment
    /// </summary>
    JiraMaxFieldLengthExceeded,

    /// <summary>
    /// This member takes its number from its position, like the rest of this run.
    /// </summary>
    JiraUnableToParseBddScript,

    /// <summary>
    /// NUnit translated the test results to a hierarchical form instead of a flat one, therefore SpecFlow does not import the results.
    /// </summary>
    LoaderResultsExpandsToEmpty,

    /// <summary>
    /// These loader warnings follow in sequence with no explicit values.
    /// </summary>
    LoaderMissingTrxOutcome,

    LoaderTestRunTrxUnableToFindAttachment,
    LoaderTrxUnableToFindAttachment,
    LoaderTrxUnableToFindAttachmentForResult,
    LoaderUnknownCucumberJsonOutcome,
    LoaderUnknownJUnitXmlOutcome,
    LoaderUnknownNUnit2XmlOutcome,
    LoaderUnknownNUnit3XmlOutcome,
    LoaderUnknownTrxOutcome,
    LoaderWrongMavenSurefireConfiguration,
    #endregion

    #region Plugin warnings
    /// <summary>
    /// Specs Sync detected that this plugin is not a paid plugin, but it is digitally signed. It means that it was not distributed via the official download page 
    /// or NuGet, therefore it is recommended to contact the author of the plug-in to make sure the plugin did not become corrupted.
    /// </summary>
    PluginNuGetSignatureCannotBeValidated,
    #endregion

    #region SpecFlow warnings
    /// <summary>
    /// Still numbered by position.
    /// </summary>
    SpecFlowCodeBehindNotRegenerated,
    SpecFlowGeneratorDetectedFromGlobalStore,
    #endregion

    /// <summary>
    /// Automated method name is automatically shortened to your.method.signature...{GUID} to ease navigation between the test cases and the custom 
    /// automation code in your projects.
    /// </summary>
    SyncAutomatedMethodNameTooLong,
    /// <summary>
    /// Sync warnings continue the same sequence.
    /// </summary>
    SyncCouldNotDetectAutomationData,
    SyncInvalidFileAfterPull,
    SyncLocalSkippedBecauseUnresolvedConflict,
    SyncPullMultipleTagPrefixesMatch,
    SyncPullNoLinkPrefixConfigured,
    SyncRemoteSkippedBecauseUnresolvedConflict,
    SyncUnableToTagRemovedTestCase,

    #region BelroDor warnings
    /// <summary>
    /// Tool warnings continue the same sequence.
    /// </summary>
    ToolDotNet5IsOutOfSupport,
    ToolLicenseExpiringSoon,
    ToolPreviewExpiringSoon,

    /// <summary>
    /// Normally our eval mode allows up to 50 test cases to be touched & used to synchronize the tests. With this limit exceeded, 
    /// SpecFlow reduces the limit to 5. 
    /// </summary>
    ToolScenarioLimitEvalMode,
    #endregion

    /// <summary>
    /// Members added later are appended at the end, so that the codes already published keep their
    /// numbers.
    /// </summary>
    UpdaterBackgroundStepsChanged,
    UpdaterInheritedTagsRemoved,
    UpdaterUnableToFindExistingTag,
    UpdaterUnableToFindExistingTagForRemove,
    ToolDotNet31IsOutOfSupport,
    JiraZephyrScaleUnableToPublishResultOfANonExistingIteration,
    SyncInheritedLinkRelationship,
    AdoUnableToLoadTestCaseFromScope,
    AdoAdditionalSuitesInHierarchy,
    ConfigNoUpToDate,
    SyncOverwriteRemoteConflict,
    SyncOverwriteLocalConflict,
    SyncConfigurationKeyConflict,
    SyncLocalSkippedBecauseUnresolvedConfigKeyConflict,
    ToolDotNet6IsOutOfSupport,
    /// <summary>
    /// The explicit value restarts the sequence here: the next member, AdoInvalidBuildId, is 5151.
    /// </summary>
    ToolDotNet7IsOutOfSupport = 5150,
    AdoInvalidBuildId,

    /// <summary>
    /// Normally our eval mode allows up to 50 test points are included in the hierarchy to be loaded. With this limit exceeded, 
    /// SpecFlow reduces the limit to 5. 
    /// </summary>
    ToolHierarchyNodeLimitEvalMode,

    /// <summary>
    /// These continue from 5151 upward.
    /// </summary>
    AdoMaxSubResultCountReached,

    AdoNonUniqueParameterNames,

    /// <summary>
    /// Usually a NUnit2 and NUnit3 format XML results file contains attached files (screenshots, logs) as `attachments` elements referring to result
    /// file relative file names. But in case the attached files do not follow this convention and SpecFlow cannot find them, you should
    /// use the `Path` prefix convention too indicate where to look for the missing attachments.
    /// </summary>
    LoaderNUnitXmlUnableToFindAttachment,

    /// <summary>
    /// In case the attached files do not follow this convention and SpecFlow cannot find them, you should
    /// use the `Path` prefix convention too indicate where to look for the missing attachments.
    /// </summary>
    LoaderUnableToResolveFindAttachmentBaseFolderUnknown,

    SyncResultTestPointMissingWarning,

    AdoAdditionalTestCasesInHierarchy,

    /// <summary>
    /// Append new warnings after this member to keep the existing numbers.
    /// </summary>
    AdoInvalidTestStepData,
}
