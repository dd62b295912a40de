/*
 * Chooses the task that loads the remote scope from the configured scope type. Each matching case
 * resolves its task from the object container, so the task arrives with its constructor
 * dependencies filled in. Any other type is tracked through telemetry and then raises a
 * BelroDorException with ErrorCode.AzDoRemoteScopeTypeNotSupported.
 */
using System;
using BelroDor.Configuration;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Tasks.RemoteScopes;
using BelroDor.Telemetry;
using BelroDor.Utils;

namespace BelroDor.Integration.AzureDevOps.Tasks.RemoteScopes
{
    public class AdoRemoteScopeTaskFactory : IRemoteScopeTaskFactory
    {
        public IBelroDorTask CreateLoadScopeTask(CommandContext context)
        {
            // This list is used only to build the error message in the default case.
            var supported = new string[] { "ManagedQuery", "TestSuite", "Project" };
            var remoteScopeConfig = context.Settings.Configuration.Remote.Scope;

            // Each "{ } _" pattern matches a non-null config, and its when clause tests the type.
            // Cases are tried in order, and the first match wins.
            switch (remoteScopeConfig)
            {
                case { } _ when remoteScopeConfig.IsType("ManagedQuery"):
                    return context.ObjectContainer.Resolve<AdoLoadManagedQueryScopeTask>();
                case { } _ when remoteScopeConfig.IsType("TestSuite"):
                    return context.ObjectContainer.Resolve<AdoLoadTestSuiteScopeTask>();
                case { } _ when remoteScopeConfig.IsType("Project"):
                    return context.ObjectContainer.Resolve<LoadProjectScopeTask>();
                case { } _ when remoteScopeConfig.IsType("Tag"):
                    return context.ObjectContainer.Resolve<LoadTagScopeTask>();
                default:
                    // Telemetry records the unsupported type before the exception is thrown, so
                    // the event is sent even though the task is not created.
                    TelemetryServiceEvents.TrackNotSupportedRemoteScope(TelemetryService.Instance, remoteScopeConfig.Type);
                    throw new BelroDorException(ErrorCode.AzDoRemoteScopeTypeNotSupported, $"The specified remote scope type '{remoteScopeConfig.Type}' that is specified as 'remote/scope/type' is not supported by BelroDor for Azure DevOps. Supported types: {string.Join(", ", supported)}.");
            }
        }
    }
}
