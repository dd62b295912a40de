namespace BelroDor.Utils;

/// <summary>
/// Error codes. Members without a value take the previous value plus one, so moving or inserting a
/// member changes the numbers that follow.
/// </summary>
public enum ErrorCode
{
    /// <summary>
    /// This means that someone forgot to set treat an exception as an error
    /// </summary>
    Unknown,

    Unspecified,
    ToDo,
    /// <summary>
    /// From here on, Skip is 11, NotSupported 12 and Cancelled 13.
    /// </summary>
    Wrapper = 10,

    /// <summary>
    /// The operation cannot finish because the other side was skipping it.
    /// </summary>
    Skip,
    NotSupported,
    Cancelled,

    /// <summary>
    /// These carry the meaning of an exception for the callers that handle it, such as a conflict
    /// resolution that ends in quit or fail.
    /// </summary>
    TestError,
    QuitFromConflict,
    Retry,
    ServiceNotFound,
    Unwrapped,
    FailFromConflict,

    /// <summary>
    /// Required IoC service is not available.
    /// </summary>
    InvalidOperation,

    #region ADO errors
    /// <summary>
    /// Azure DevOps errors start at 1000, so AdoCannotLoadSuiteTestCases is 1001.
    /// </summary>
    AdoAttachmentDoesNotExist = 1000,
    AdoCannotLoadSuiteTestCases,
    AdoCloneNotCompleted,

    /// <summary>
    /// SpecFlow does not know which configuration to use to query test cases from a remote suite, because no test configuration is assigned to the suite. 
    /// Please specify a configuration name in the config file using the <c>ado.testConfiguration.name</c> element to be able to pull without having an assigned test configuration.
    /// </summary>
    AdoCouldNotRetrieveAssignedConfigurationForSuite,

    /// <summary>
    /// SpecFlow cannot clone test cases in ADO if a test case that is linked to a local test cases is not found in ADO.
    /// </summary>
    AdoCouldNotRetrieveWorkItemForClone,

    AdoGetManagedWorkItemError,
    AdoGetWorkItemError,

    AdoInteractiveLoginNotSupported,

    /// <summary>
    /// SpecFlow cannot clone a test case from a test suite into another test suite of a <b>different team project</b>. To 
    /// clone a test case from a test suite into another test suit, they must be in the same team project.
    /// </summary>
    AdoInvalidCloneProject,

    /// <summary>
    /// Internal error.
    /// </summary>
    AdoInvalidCloneState,

    /// <summary>
    /// Internal error.
    /// </summary>
    AdoInvalidLinkedWorkItemType,

    /// <summary>
    /// Internal error.
    /// </summary>
    AdoInvalidTestPoint,

    /// <summary>
    /// SpecFlow does not know which configuration to use to query test cases from a remote suite, because multiple configuration has 
    /// been configured on the server for the suite. 
    /// Please specify a configuration name in the config file using the <c>ado.testConfiguration.name</c> element to select 
    /// the configuration that matches the name configured on the server.
    /// </summary>
    AdoMultipleConfigurationsAssignedToSuite,

    /// <summary>
    /// SpecFlow cannot clone test cases into a test suite when more than one test plan is selected or the project has more than 
    /// one test plans. You should select a single plan.
    /// </summary>
    AdoMultiplePlansFound,

    /// <summary>
    /// SpecFlow cannot clone test cases into a test suite when more than one suite in active states (new, in progress, paused) with
    /// the same name. To avoid this situation, select another test plan.
    /// </summary>
    AdoMultipleSuitesWithSameName,

    /// <summary>
    /// Numbered by position from the last explicit value.
    /// </summary>
    AdoParentNotSpecifiedForNewSuite,
    AdoReLinkCsvContainsMultipleClones,
    AdoReLinkCsvNonNumericWorkItemIds,
    AdoReLinkInvalidCsvHeader,

    /// <summary>
    /// Internal error.
    /// </summary>
    AdoSaveManagedWorkItemError,

    AdoSuiteIsNotStatic,
    AdoTestSuiteScopeCannotBeUsedForAddTestCasesToTestSuitesCustomization,

    AdoUnableToAttachFile,
    AdoUnableToAuthenticate,
    AdoUnableToCreateTestSuite,
    AdoUnableToFindAnyPlan,
    AdoUnableToFindConfigurationByName,
    AdoUnableToFindGitHubPullRequest,
    AdoUnableToFindPullRequest,
    AdoUnableToFindSuiteByConfiguration,
    AdoUnableToFindSuiteById,
    AdoUnableToFindSuiteByTitle,
    AdoUnableToGetSuiteTestCaseCount,
    AdoUnableToLoadClone,
    AdoUnableToLoadCloneDueToNotFoundWorkItems,
    AdoUnableToLoadPlanForTestSuiteCreation,
    AdoUnableToLoadSuiteByNumericName,
    AdoUnableToOpenSuite,
    AdoUnableToRetrieveGitHubPullRequest,
    AdoUnableToRetrieveGitHubPullRequestLink,
    AdoUnableToRetrieveHitHubPullRequest,
    AdoUnableToRetrieveHitHubPullRequestLink,

    #endregion

    #region Config Errors
    /// <summary>
    /// For compatibility with SpecFlow+Runner the working folder of the configuration can be specified as relative to the
    /// SpecFlow project folder.
    /// </summary>
    CodeFileOverlappingRemove,
    /// <summary>
    /// Numbered by position.
    /// </summary>
    ConfigBaseFolderNotSpecified,
    ConfigInvalidBelroDorProduct,
    ConfigUnableToAddCredentialsToUserConfig,
    #endregion

    #region CSV data process errors (parameters, ReLink CSV)
    /// <summary>
    /// These follow the previous member in sequence.
    /// </summary>
    CsvParserInvalidCell,
    CsvParserNonUniqueHeader,
    CsvParserUnableToLoadFile,
    CsvParserWrongCellCount,
    /// <summary>
    /// An explicit value restarts the count, so ExpressionTagNameParsingError is 1052.
    /// </summary>
    ExpressionLocalTestCaseParsingError = 1051,
    ExpressionTagNameParsingError,
    #endregion

    #region Gherkin Parser errors
    /// <summary>
    /// Numbered by position from 1052.
    /// </summary>
    GherkinSourceDocumentParserUnableToFindFeatureFile,
    GherkinSourceDocumentParserUnableToProcessScenario,
    GherkinSourceDocumentParserUnableToReadFeatureFile,
    #endregion

    #region Config file wizard
    ConfigWizardFileNotSaved,
    #endregion

    #region Common init save
    InitConnectFailed,
    InteractiveSessionRequired,
    #endregion

    #region Jira Errors
    /// <summary>
    /// The reason is usually that a custom field definition is already exists and SpecFlow tries to create a duplicate.
    /// </summary>
    JiraCannotCreateCustomTestCaseField,

    JiraCreateIssueError,

    JiraGetIssueAsWorkItemError,
    JiraGetIssueError,

    JiraUnableLoadRelatedIssue,
    JiraUnableToAuthenticate,
    JiraUnableToLoadField,

    JiraUpdateIssueError,
    JiraWrongRelatedIssueType,

    JiraZephyrScaleCreateTestCaseError,

    JiraZephyrScaleGetTestCaseV1Error,
    JiraZephyrScaleGetTestCaseV2Error,
    JiraZephyrScaleSetFieldError,
    JiraZephyrScaleUnsupportedSettingForPublishTestResults,

    /// <summary>
    /// SpecFlow could not update remote test case when refreshing a data type (e.g. synchronizing remote fields).
    /// </summary>
    JiraZephyrScaleUpdateTestCaseError,
    #endregion

    #region JUnit XML Loader Errors
    /// <summary>
    /// SpecFlow could not load JUXit XML file from TRX file: the file is missing or has invalid format.
    /// </summary>
    JUnitXmlResultLoaderUnableToParseResultFile,
    #endregion

    #region License Errors
    /// <summary>
    /// Numbered by position.
    /// </summary>
    LicenseInvalidLicenseFileFormat,
    LicenseUnableToReadLicenseFile,
    #endregion

    #region NuGet Errors
    /// <summary>
    /// Numbered by position.
    /// </summary>
    NuGetCouldNotFindNuGetPackage,
    NuGetCouldNotLoadNuGetPackage,
    NuGetDownloadCancelled,
    NuGetInvalidBelroDorPlugin,
    NuGetPackageNotTrusted,
    #endregion

    #region NUnit2 XML Loader Errors
    NUnit2XmlResultLoaderUnableToParse,
    #endregion

    #region NUnit3 XML Loader Errors
    NUnit3XmlResultLoaderUnableToParse,
    #endregion

    #region Plugin errors
    /// <summary>
    /// Numbered by position.
    /// </summary>
    PluginInvalidPluginAttribute,
    PluginUnableToCreatePluginInstance,
    PluginUnableToFindPluginAttribute,
    PluginUnableToLoadPlugin,
    PluginUnableToLoadPluginAssembly,
    #endregion

    #region Project Errors
    /// <summary>
    /// Numbered by position.
    /// </summary>
    ProjectMultipleDotNetProjectFilesFound,
    ProjectNoDotNetProjectFilesFound,

    ProjectNotSpecFlowProject,
    ProjectServiceNotFound,

    /// <summary>
    /// Adding the generated codebehind file was not possible into the project, because the project is loaded in Visual Studio and Visual Studio 
    /// does not provide external API to programmatically modify the loaded project files. In this case the SpecFlow generator creates the file 
    /// and then save it to file, but the project is not refreshed.
    /// </summary>
    ProjectUnableToAddFileReferenceToProject,

    /// <summary>
    /// An explicit value restarts the count at 1050.
    /// </summary>
    ProjectUnableToLoadDotNetProject = 1050,
    #endregion

    #region Spec Flow errors
    /// <summary>
    /// An explicit value restarts the count, so SpecFlowGeneratorFolderNotSpecified is 1096 and
    /// SpecFlowInvalidGeneratorFolder is 1097.
    /// </summary>
    SpecFlowGenerationFailed = 1095,
    SpecFlowGeneratorFolderNotSpecified,
    SpecFlowInvalidGeneratorFolder,
    #endregion

    #region BelroDor errors
    /// <summary>
    /// When SpecFlow pushes/pulls, it attaches all files under a single attachment element, therefore file names should be unique to ensure that 
    /// both sides has a copy of all original files.
    /// </summary>
    SyncAttachedFileNamesNotUnique,

    /// <summary>
    /// Numbered by position.
    /// </summary>
    SyncAttachedFileNotFound,
    SyncCannotGetNumericIdOfNew,
    SyncFieldNotFound,

    /// <summary>
    /// The current license does not support the field. The license contains the list of the included fields.
    /// </summary>
    SyncFieldRequiresEnterpriseLicense,

    /// <summary>
    /// SpecFlow cannot pull values from the remote test case to a restricted local artifact (restriction can be manual only or resource-based restriction as well).
    /// </summary>
    SyncFieldRestricted,
    SyncFileAttachmentNotSupported,
    SyncIdIsDryRun,
    SyncIdIsNew,
    SyncIdIsNotNumeric,
    SyncIdIsNotString,

    /// <summary>
    /// It means SpecFlow needs to connect to the Remote Server, but could not create an instance of the IoC service that handles Tracing (IO).
    /// </summary>
    SyncIntegrationServicesNotAvailable,
    SyncInvalidPublishContext,
    SyncInvalidCommandContext,

    /// <summary>
    /// This related to non-extendable languages only and since v3 SpecFlow does not support languages, because extendable: everything is done by 
    /// restriction + customization.
    /// </summary>
    SyncLocalTestCaseUpdateNotSupported,

    /// <summary>
    /// This related to non-extendable languages only and since v3 SpecFlow does not support languages, because extendable: everything is done by 
    /// restriction + customization.
    /// </summary>
    SyncLocalTestCaseUpdaterNotSpecified,

    SyncMultipleLocalTestCaseWithSameId,
    SyncMultipleTestCaseTagsWithSamePrefix,

    /// <summary>
    /// Two or more tests results correspond to the same local tet case and url, therefore SpecFlow cannot decide which result to use. Rename the 
    /// tests so each test can be linked to a unique local test case.
    /// </summary>
    SyncResultForTestCaseAlreadyRegistered,
    SyncSourceFileBecameInvalid,
    SyncSourceFileBecameInvalidForReLink,
    SyncTestIncompatibleTestResultFormats,
    SyncTestResultFileDoesNotExist,

    /// <summary>
    /// Automated test framework configuration issue: the publish result path cannot contains wildcard characters. For NUnit, 
    /// decrease the verbosity level, for MSTest set up all TRX files for the same name, so they are overwritten in each run.
    /// </summary>
    SyncTestResultsPathCannotContainWildcards,

    /// <summary>
    /// Numbered by position.
    /// </summary>
    SyncTestUnknownResultOutcome,
    SyncUnableToFindRelationType,
    SyncUnableToGetRemoteManagedWorkItem,
    SyncUnableToOpenRemoteTestCase,
    SyncUnableToSaveRemoteTestCase,

    /// <summary>
    /// Raised when the remote test case changed on the server during the operation.
    /// </summary>
    TestCaseAlreadyUpdatedOnServer,

    /// <summary>
    /// Cannot be executed because again, file lock.
    /// </summary>
    WritableTextFileUnableToUpdateReadOnlyFile,

    /// <summary>
    /// Numbered by position.
    /// </summary>
    WritableTextFileUnableToWriteFile,

    AdoNonSecureConnection,
    AdoNotAllowedSecurityProtocol,

    /// <summary>
    /// Cannot be executed because another process is locking the file.
    /// </summary>
    WritableTextFileUnableToReadFile,
    #endregion

    /// <summary>
    /// Later codes are appended here, so that existing numbers stay stable.
    /// </summary>
    SyncInvalidLocalTestSource,
    SyncUnableToDetectTestResultFileFormat,
    SyncUnableToLoadTestResultFile,
    AdoUnableToLoadTestPoints,
    AdoUnableToLoadTestCaseUpdateHistory,
    ProjectUnableToLoadFileList,
    SyncPublishTestResultAttachmentNotFound,
    AdoNonUniqueBuildNumber,
    AdoProvidedResultIsNotTestRunId,
    AdoTestRunDoesNotContainTrx,
    AdoUnableToLoadTestRun,
    AdoUnableToLoadPlan,
    AdoUnableToCreateParentSuite,
    AdoMultiplePlanWithSameName,
    UtilInvalidSplit,

    /// <summary>
    /// An explicit value restarts the count, so ConnectNotSupportedAuthentication is 1179.
    /// </summary>
    ConnectNoAuthentication = 1178,
    ConnectNotSupportedAuthentication,
    ConnectAuthenticationCertificateNotFound,
    ProjectNotReqnrollProject,
    SyncArtifactContainsMultipleTagsWithIdPrefix,
    AdoUnableToCreateQuery,
    AdoUnableToGetQuery,
    AdoTooManyTestCasesForManagedQueryScope,
    AdoUnableToFindRootSharedQuery,
    AdoUnableToLoadRootSharedQuery,
    AdoUnableToUpdateQuery,
    SyncUnsupportedRemoteScope,
    JiraSearchIssuesError,
    JiraZephyrScaleSearchTestCasesV1Error,
    SyncUnsupportedHierarchyType,
    AdoTestSuiteHierarchyRootNotFound,
    SyncHierarchyNotFound,
    SyncHierarchyFolderDoesNotHaveSkippedPrefix,
    AdoTestRunConfigurationNotLoaded,
    ConfigFileCannotBeOpened,
    AdoTfs2017Unsupported,
    AdoTfs2018Unsupported,
    AdoAdo2019Unsupported,
    AdoSaveTestSuiteError,
    AdoUnableToFindSuiteForPublish,
    AdoSuiteNameNotUnique,
    AdoTestSuiteHierarchyDefaultRootCannotBeLoaded,
    LicenseTestCaseLimitExceeded,
    ToolPreviewVersionExpired,
    LicenseExpired,
    LicenseNotValidForAdo,
    LicenseNotValidForJira,
    LicenseDoesNotAllowPull,
    LicenseDoesNotAllowReLink,
    LicenseDoesNotSupportMultipleHierarchies,
    LicenseDoesNotAllowCustomizations,
    LicenseDoesNotAllowSyncServicePlugins,
    LicenseInGracePeriod,
    LicenseRevoked,
    SyncResultFormatNotSpecified,
    SyncNoResultsFoundToPublish,
    SyncResultsOfFormatNotFound,
    LicenseDoesNotAllowEnterpriseIntegration,
    SyncNoResultsFoundInMergedLocalTestRun,
    /// <summary>
    /// Several members on one line are still numbered in order, one after another.
    /// </summary>
    AdoReLinkDestinationTestPlanNotFound, AdoNoTestSuiteConfiguredForPublish,
    AdoNoTestPlanLoadedForPublish,
    AdoAllTestResultsSkippedBecauseNoTestPoint,
    AdoUnableToFindBuild, AdoReLinkCannotDetectCloneOpBecauseNoRemoteTestSuiteSpecified, AdoReLinkCannotDetectCloneOpBecauseSuiteHasNoTestCases,
    AdoReLinkCannotDetectCloneOpBecauseFirstTestCaseHadNoClone, AdoReLinkMultipleCloneOpsDetected,
    AdoHierarchyTestPlanMismatchForPublishingTestResults,
    AdoNoTestPointsInSuites,
    AdoMultiSuitePublishTestPlanMismatch,
    AdoRelationTypesError,
    SyncInvalidNumericWorkItemId,
    AdoInvalidTestPlanId,
    AdoRelationTypeNotFound,
    CucumberMessagesResultUnableToParseResultFile, PluginLoadingDisabled, LicenseHierarchyNodeLimitExceeded, AdoHierarchyNodeSynchronizationError, AdoUnableToDeleteTestSuite, SyncIdIsNotTestCaseId, SyncResultTestPointMissing, NuGetIncompatiblePlugin,
    AdoInvalidParameterData, AdoInvalidTestStepData,
    /// <summary>
    /// The explicit values at the end are 1252, 1253 and then 1251. Check them before adding
    /// members, because a member after the last one would be 1252.
    /// </summary>
    AdoUnableToGetPlanSuites, AdoWiqlError, AdoInvalidBuildId, SyncManagedWorkItemTypeMismatch = 1252, SyncInvalidSyncContext = 1253, AdoUnableToGetTestConfiguration = 1251,
}
