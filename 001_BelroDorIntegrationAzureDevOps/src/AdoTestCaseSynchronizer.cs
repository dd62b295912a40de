/*
 * Synchronizes an Azure DevOps test case by adding field-specific behavior on top of the base
 * synchronizer. Automation fields are written one by one through the test case's dirty check, and
 * IsDirty is raised whenever a write changes a value. The automated test id is derived from the
 * test name by hashing, both in SetAutomation and whenever the test name is set as a custom field.
 * Parameter and step handling is delegated to the utility class, and attachments are uploaded
 * through the work item tracking client.
 */
#nullable enable
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.TeamFoundation.Core.WebApi;
using Microsoft.TeamFoundation.TestManagement.WebApi;
using Microsoft.VisualStudio.Services.WebApi.Patch;
using Microsoft.VisualStudio.Services.WebApi.Patch.Json;
using BelroDor.Analyzing;
using BelroDor.Integration;
using BelroDor.Integration.TestCaseManagement;
using BelroDor.Synchronization;
using BelroDor.Tracing;
using BelroDor.Utils;

namespace BelroDor.Integration.AzureDevOps
{
    public class AdoTestCaseSynchronizer : TestCaseSynchronizer
    {
        public const string AutomatedStatus = "Automated";
        public const string NotAutomatedStatus = "Not Automated";

        private AdoIntegrationServices AdoIntegrationServices => _integrationServices.AsAdo();
        private AdoTestCase AdoTestCase => (AdoTestCase)_testCase;

        public AdoTestCaseSynchronizer(TestCase testCase, bool isNew,
                                        RelationType defaultRelationType,
                                        ITagSynchronization tagSynchronization,
                                        IIntegrationServices integrationServices,
                                        RelationTypes relationTypes, SyncSettings syncSettings, BelroDorTracer tracer,
                                        SynchronizationContext synchronizationContext)
            : base(testCase, isNew, defaultRelationType, tagSynchronization, integrationServices, relationTypes, syncSettings, tracer, synchronizationContext)
        {
        }

        /// <summary>
        /// Hashes the name's UTF-16 little-endian bytes with SHA-1 and keeps the first 16 of the 20
        /// hash bytes as the GUID, so the same name always yields the same id.
        /// </summary>
        private static Guid GenerateTestMethodId(string fullTestMethodName)
        {
            var sha1 = new SHA1CryptoServiceProvider();
            var bytes = new byte[16];
            Array.Copy(sha1.ComputeHash(System.Text.Encoding.Unicode.GetBytes(fullTestMethodName)), bytes, bytes.Length);
            return new Guid(bytes);
        }

        public override void SetAutomation(AutomationSettings automationSettings)
        {
            var testMethodId = GenerateTestMethodId(automationSettings.AutomatedTestName);
            // The dirty check comes before || IsDirty so that each setter runs even when IsDirty
            // is already true. With the operands swapped, short-circuiting would skip the
            // remaining writes.
            IsDirty = AdoTestCase.SetFieldWithDirtyCheck(tc => tc.AutomatedTestName, (tc, v) => tc.AutomatedTestName = v, automationSettings.AutomatedTestName) || IsDirty;
            IsDirty = AdoTestCase.SetFieldWithDirtyCheck(tc => tc.AutomatedStorage, (tc, v) => tc.AutomatedStorage = v, automationSettings.AutomatedStorage) || IsDirty;
            IsDirty = AdoTestCase.SetFieldWithDirtyCheck(tc => tc.AutomatedTestType, (tc, v) => tc.AutomatedTestType = v, automationSettings.AutomatedTestType) || IsDirty;
            // Stored in the "D" format: 32 hex digits in hyphenated groups, without braces.
            IsDirty = AdoTestCase.SetFieldWithDirtyCheck(tc => tc.AutomatedTestId, (tc, v) => tc.AutomatedTestId = v, testMethodId.ToString("D")) || IsDirty;
            IsDirty = AdoTestCase.SetFieldWithDirtyCheck(tc => tc.AutomationStatus, (tc, v) => tc.AutomationStatus= v, AutomatedStatus) || IsDirty;
        }

        public override void ClearAutomation()
        {
            // Only a case that is currently automated, matched ignoring case, is cleared; any
            // other status leaves all five fields untouched.
            if (AdoTestCase.AutomationStatus.Equals(AutomatedStatus, StringComparison.InvariantCultureIgnoreCase))
            {
                IsDirty = AdoTestCase.SetFieldWithDirtyCheck(tc => tc.AutomatedTestName, (tc, v) => tc.AutomatedTestName = v, "") || IsDirty;
                IsDirty = AdoTestCase.SetFieldWithDirtyCheck(tc => tc.AutomatedStorage, (tc, v) => tc.AutomatedStorage = v, "") || IsDirty;
                IsDirty = AdoTestCase.SetFieldWithDirtyCheck(tc => tc.AutomatedTestType, (tc, v) => tc.AutomatedTestType = v, "") || IsDirty;
                IsDirty = AdoTestCase.SetFieldWithDirtyCheck(tc => tc.AutomatedTestId, (tc, v) => tc.AutomatedTestId = v, "") || IsDirty;
                IsDirty = AdoTestCase.SetFieldWithDirtyCheck(tc => tc.AutomationStatus, (tc, v) => tc.AutomationStatus = v, NotAutomatedStatus) || IsDirty;
            }
        }

        protected override void SetCustomFieldValueWithIdentifier(string fieldIdentifier, object? value)
        {
            // The base write always happens first. Setting the test name then also rewrites the
            // test id so the two stay consistent, and a null, empty or non-string name clears the
            // id to an empty string.
            base.SetCustomFieldValueWithIdentifier(fieldIdentifier, value);
            if (fieldIdentifier.Equals("Microsoft.VSTS.TCM.AutomatedTestName", StringComparison.InvariantCultureIgnoreCase))
            {
                var testName = value as string;
                var genId = string.IsNullOrEmpty(testName) ? "" : GenerateTestMethodId(testName!).ToString("D");
                base.SetCustomFieldValueWithIdentifier("Microsoft.VSTS.TCM.AutomatedTestId", genId);
            }
        }

        protected override TestCaseParameters[]? GetParameterValues() => AdoTestCaseSynchronizerUtils.GetParameterValues(AdoTestCase);

        public override void SetParameterValues(params TestCaseParameters[] paramValues)
        {
            // IsDirty is only ever raised here, never cleared, so an earlier change survives a
            // call that changes nothing.
            if (AdoTestCaseSynchronizerUtils.SetParameterValues(AdoTestCase, paramValues))
                IsDirty = true;
        }

        public override void ClearParameterValues()
        {
            if (AdoTestCaseSynchronizerUtils.ClearParameterValues(_testCase))
                IsDirty = true;
        }

        public override void SetTestSteps(params TestStepData[] localTestCaseSteps)
        {
            if (AdoTestCaseSynchronizerUtils.SetTestSteps(AdoTestCase, localTestCaseSteps, _syncSettings))
                IsDirty = true;
        }

        protected override AttachmentReference CreateAttachment(AttachedFileData attachedFileData)
        {
            _tracer.LogVerbose($"Attaching file '{attachedFileData.FilePath}'...");
            // The existence check sits outside the try, so a missing file surfaces as FileNotFound
            // instead of being wrapped as an attaching failure.
            if (!File.Exists(attachedFileData.FilePath))
                throw new BelroDorException(ErrorCode.FileNotFound, $"Unable to attach file: Could not find file '{attachedFileData.FilePath}'.");
            try
            {
                // Any exception from the upload is rethrown as FileAttachingFailed, with the
                // original as the inner exception; on success only the handle's URL is kept.
                var attachmentHandle = AdoIntegrationServices.WorkItemTrackingHttpClient.CreateAttachment(attachedFileData.FilePath, TestCase.ProjectKey);
                return new AttachmentReference(attachmentHandle.Url);
            }
            catch (Exception e)
            {
                throw new BelroDorException(ErrorCode.FileAttachingFailed, $"Unable to attach file '{attachedFileData.FilePath}'.", e);
            }
        }
    }
}
