/*
 * Numeric warning codes raised while a configuration is read.
 */
namespace BelroDor.Configuration;

public enum ConfigurationWarningCode
{
    /// <summary>
    /// The first two codes are fixed at 7000 and 7010.
    /// </summary>
    Unknown = 7000,

    Unspecified = 7010,
    /// <summary>
    /// This fixed code is 7100, and each member after it takes the previous value plus one:
    /// ConfigCustomizationsLinkLabelSeparatorObsolete is 7101 and
    /// ConfigLocalDefaultFeatureLanguageObsolete is 7135. Inserting or reordering a member here
    /// therefore shifts the code of every later warning, so new codes belong at the end.
    /// </summary>
    StrictConfigFileValidationFailed = 7100,
    ConfigCustomizationsLinkLabelSeparatorObsolete,
    ConfigFeatureFileSourceTypeObsolete,
    ConfigFeatureFileSourceFilePathObsolete,
    ConfigFeatureFileSourceFolderObsolete,
    ConfigPublishRunCommentObsolete,
    ConfigPublishRunNameObsolete,
    ConfigPublishRunTypeObsolete,
    ConfigPublishTestResultCommentObsolete,
    ConfigPublishIgnoreNotExecutedTestsObsolete,
    ConfigTargetWorkItemTypeObsolete,
    ConfigToolSettingsTestCaseWorkItemNameObsolete,
    ConfigToolSettingsTestSuiteWorkItemNameObsolete,
    ConfigRemoteTestSuiteObsolete,
    ConfigCustomizationsAddTestCasesToSuitesObsolete,
    ConfigTestPlanIdObsolete,
    ConfigConflictResolutionForceOverrideObsolete,
    ConfigConflictResolutionIgnoreObsolete,
    CliBuildSettingsDeprecated,
    CliTestPlanIdDeprecated,
    CliTestResultFileDeprecated,
    CliTestResultFileFormatDeprecated,
    ConfigPublishTestResultsTestResultFilesObsolete,
    ConfigDoNotSynchronizeAutomationUnlessEnabledObsolete,
    ConfigBasePathObsolete,
    ConfigSyncBuildServerModerObsolete,
    CliAttachedFilesDeprecated,
    CliTagFilterDeprecated,
    CliDiagCategoriesDeprecated,
    ConfigLocalTagsObsolete,
    ConfigCustomizationsCustomFieldUpdatesObsolete,
    ConfigEnableCreatingScenariosForNewTestCasesObsolete,
    ConfigTestSuiteNameObsolete,
    ConfigRequirementsSingularLinkOnChangeObsolete,
    ConfigRequirementsTestCaseContainerSourceRenamed,
    ConfigLocalDefaultFeatureLanguageObsolete,
}
