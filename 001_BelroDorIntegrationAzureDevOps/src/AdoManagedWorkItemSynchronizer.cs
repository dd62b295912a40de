/*
 * Applies local test-case changes to an Azure DevOps work item: automation fields, parameter data,
 * test steps and file attachments. Each setter writes through AdoManagedWorkItem or
 * AdoTestCaseSynchronizerUtils and raises the inherited IsDirty flag when a value actually
 * changed, so callers can tell whether the item needs saving. The automated test id is never taken
 * from input. It is derived from the test name, both when automation is set and when the name
 * arrives as a custom field value.
 */
using Microsoft.TeamFoundation.TestManagement.WebApi;
using BelroDor.Analyzing;
using BelroDor.Integration.AzureDevOps.RestApi;
using BelroDor.Integration.TestCaseManagement;
using BelroDor.Parsing;
using BelroDor.Projects;
using BelroDor.Synchronization;
using BelroDor.Tracing;
using BelroDor.Utils;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BelroDor.Integration.AzureDevOps
{
    public class AdoManagedWorkItemSynchronizer : ManagedWorkItemSynchronizer
    {
        public const string AutomatedStatus = "Automated";
        public const string NotAutomatedStatus = "Not Automated";

        public AdoManagedWorkItemSynchronizer(AdoManagedWorkItem workItem, bool isNew, RelationType defaultRelationType, ITagSynchronization tagSynchronization, IIntegrationServices integrationServices, RelationTypes relationTypes, BelroDorSettings settings, BelroDorTracer tracer, CommandContext commandContext)
            : base(workItem, isNew, defaultRelationType, tagSynchronization, integrationServices, relationTypes, settings, tracer, commandContext)
        {
        }

        private AdoIntegrationServices AdoIntegrationServices => _integrationServices.AsAdo();
        private AdoManagedWorkItem AdoWorkItem => (AdoManagedWorkItem)_workItem;

        /// <summary>
        /// Hashes the UTF-16 bytes of the name with SHA-1 and keeps the first 16 of its 20 bytes as
        /// a Guid, so the same name always gives the same id.
        /// </summary>
        private static Guid GenerateTestMethodId(string fullTestMethodName)
        {
            SHA1CryptoServiceProvider sha1CryptoServiceProvider = new SHA1CryptoServiceProvider();
            byte[] bytes = new byte[16];
            Array.Copy(sha1CryptoServiceProvider.ComputeHash(Encoding.Unicode.GetBytes(fullTestMethodName)), bytes, bytes.Length);
            return new Guid(bytes);
        }

        public override void SetAutomation(AutomationSettings automationSettings)
        {
            // Each line calls the check first and ORs IsDirty after it. If IsDirty came first,
            // short-circuiting would skip the remaining updates once any field had changed.
            var automatedTestId = GenerateTestMethodId(automationSettings.AutomatedTestName);
            IsDirty = AdoWorkItem.SetFieldWithDirtyCheck(tc => tc.AutomatedTestName, (tc, v) => tc.AutomatedTestName = v, automationSettings.AutomatedTestName) || IsDirty;
            IsDirty = AdoWorkItem.SetFieldWithDirtyCheck(tc => tc.AutomatedTestStorage, (tc, v) => tc.AutomatedTestStorage = v, automationSettings.AutomatedTestStorage) || IsDirty;
            IsDirty = AdoWorkItem.SetFieldWithDirtyCheck(tc => tc.AutomatedTestType, (tc, v) => tc.AutomatedTestType = v, automationSettings.AutomatedTestType) || IsDirty;
            // "D" formats the id as 32 hex digits in hyphen-separated groups.
            IsDirty = AdoWorkItem.SetFieldWithDirtyCheck(tc => tc.AutomatedTestId, (tc, v) => tc.AutomatedTestId = v, automatedTestId.ToString("D")) || IsDirty;
            IsDirty = AdoWorkItem.SetFieldWithDirtyCheck(tc => tc.AutomationStatus, (tc, v) => tc.AutomationStatus = v, AutomatedStatus) || IsDirty;
        }

        public override void ClearAutomation()
        {
            // Only an item currently marked Automated, compared ignoring case, is cleared;
            // otherwise its fields and IsDirty stay untouched. Clearing blanks the test fields and
            // sets the status to the not-automated value.
            if (AdoWorkItem.AutomationStatus.Equals(AutomatedStatus, StringComparison.InvariantCultureIgnoreCase))
            {
                IsDirty = AdoWorkItem.SetFieldWithDirtyCheck(tc => tc.AutomatedTestName, (tc, v) => tc.AutomatedTestName = v, "") || IsDirty;
                IsDirty = AdoWorkItem.SetFieldWithDirtyCheck(tc => tc.AutomatedTestStorage, (tc, v) => tc.AutomatedTestStorage = v, "") || IsDirty;
                IsDirty = AdoWorkItem.SetFieldWithDirtyCheck(tc => tc.AutomatedTestType, (tc, v) => tc.AutomatedTestType = v, "") || IsDirty;
                IsDirty = AdoWorkItem.SetFieldWithDirtyCheck(tc => tc.AutomatedTestId, (tc, v) => tc.AutomatedTestId = v, "") || IsDirty;
                IsDirty = AdoWorkItem.SetFieldWithDirtyCheck(tc => tc.AutomationStatus, (tc, v) => tc.AutomationStatus = v, NotAutomatedStatus) || IsDirty;
            }
        }

        protected override void SetCustomFieldValueWithIdentifier(string fieldIdentifier, object value)
        {
            base.SetCustomFieldValueWithIdentifier(fieldIdentifier, value);

            // Keeps the id in step with a name written as a custom field: a null, empty or
            // non-string value clears the id instead of hashing it.
            if (fieldIdentifier.Equals("Microsoft.VSTS.TCM.AutomatedTestName", StringComparison.InvariantCultureIgnoreCase))
            {
                string fullTestMethodName = value as string;
                string testMethodIdString = string.IsNullOrEmpty(fullTestMethodName) ? "" : GenerateTestMethodId(fullTestMethodName).ToString("D");
                base.SetCustomFieldValueWithIdentifier("Microsoft.VSTS.TCM.AutomatedTestId", testMethodIdString);
            }
        }

        protected override TestCaseDataRow[] GetParameterValues()
        {
            return AdoTestCaseSynchronizerUtils.GetParameterValues(AdoWorkItem);
        }

        public override void SetParameterValues(params TestCaseDataRow[] paramValues)
        {
            // IsDirty is only raised here and never reset, so earlier changes stay recorded.
            if (AdoTestCaseSynchronizerUtils.SetParameterValues(AdoWorkItem, paramValues))
                IsDirty = true;

            // The warning is traced only when something changed, so an unchanged item with
            // duplicate names stays quiet. It names only the first row whose parameter names
            // repeat.
            if (IsDirty && paramValues != null)
            {
                if (paramValues.Any(pv => !pv.ParameterNames.IsUnique()))
                {
                    var notUniqueParamValue = paramValues.First(pv => !pv.ParameterNames.IsUnique());
                    _tracer.TraceWarning(WarningCode.ADID_NonUniqueLocalParameters,
                        $"{Title} (#{Id}): The local test case parameters ({string.Join(", ", notUniqueParamValue.ParameterNames)}) contain non-unique names and " +
                        $"Azure DevOps does not support duplicate parameter names. Only the first of the duplicate columns will be synchronized.");
                }
            }
        }

        public override void ClearParameterValues()
        {
            if (AdoTestCaseSynchronizerUtils.ClearParameterValues(_workItem))
                IsDirty = true;
        }

        protected override void SetTestStepsInternal(TestStepData[] localTestCaseSteps)
        {
            if (AdoTestCaseSynchronizerUtils.SetTestSteps(AdoWorkItem, localTestCaseSteps, _settings))
                IsDirty = true;
        }

        protected override AttachmentReference CreateAttachment(AttachedFileData attachedFileData)
        {
            _tracer.LogVerbose($"Attaching file '{attachedFileData.FilePath}'...");

            // Existence is checked through CommandContext's file system abstraction, so a missing
            // file fails with its own error code before any upload starts.
            if (!CommandContext.FileSystem.File.Exists(attachedFileData.FilePath))
            {
                throw new BelroDorException(ErrorCode.ISCE_FilePathForAttachmentNotFound, $"Unable to attach file: Could not find file '{attachedFileData.FilePath}'.");
            }

            try
            {
                var attachment = AdoIntegrationServices.WorkItemTrackingHttpClient.CreateAttachment(attachedFileData.FilePath, WorkItem.ProjectKey, CommandContext.FileSystem);
                return new AttachmentReference(attachment.Url);
            }
            catch (Exception e)
            {
                // Any upload failure, whatever its type, is rewrapped with the attach error code
                // and keeps the original as the inner exception.
                throw new BelroDorException(ErrorCode.ISCE_UnableToAttachFile, $"Unable to attach file '{attachedFileData.FilePath}'.", e);
            }
        }
    }
}
