/*
 * Opens and holds one authenticated connection to a TFS or VSTS collection, and hands out HTTP
 * clients and helper objects built on that connection. The constructor picks credentials from the
 * sync settings, creates the connection and connects synchronously. An instance that constructs
 * without throwing is therefore already authenticated. Work item and test management clients are
 * fetched from the shared connection on each call. The finder and the test case manager are built
 * fresh each time, but they share one lazily loaded set of relation types. Dispose disconnects and
 * drops the connection.
 */
using System;
using Microsoft.TeamFoundation.TestManagement.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.VisualStudio.Services.Client;
using Microsoft.VisualStudio.Services.Client.Interactive;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.WebApi;
using BelroDor.MTM.Interfaces;
using BelroDor.MTM.Interfaces.EventTracking;
using BelroDor.MTM.Interfaces.TfsIntegration;
using BelroDor.MTM.TfsIntegration.TypedWrappers;

namespace BelroDor.MTM.TfsIntegration
{
    /// <summary>
    /// Manager class for managing connections to TFS.
    /// </summary>
    public class TfsConnector : ITfsConnector, IDisposable
    {
        /// <summary>
        /// Set once in the constructor and read by both credential selection and authentication
        /// tracking.
        /// </summary>
        private readonly SyncSettings settings;
        /// <summary>
        /// Null only after Dispose, and every client getter reads it, so those getters are meant to
        /// be called before disposal.
        /// </summary>
        private VssConnection vssConnection;
        /// <summary>
        /// Loads relation types over the connection on first use and caches them for the life of
        /// the connector, so managers built later reuse the same list.
        /// </summary>
        private readonly Lazy<RelationTypes> relationTypesAccessor;

        #region Public Properties

        /// <summary>
        /// Gets a value indicating whether the connector is connected to TFS.
        /// </summary>
        private bool IsConnected { get { return vssConnection != null; } }

        /// <summary>
        /// Gets the name of the team project.
        /// </summary>
        public string TeamProjectName { get { return settings.TeamProjectName; } }

        public RelationTypes RelationTypes { get { return relationTypesAccessor.Value; } }
        #endregion
        #region GetClient Methods

        public WorkItemTrackingHttpClient GetWorkItemTrackingHttpClient()
        {
            return vssConnection.GetClient<WorkItemTrackingHttpClient>();
        }

        public TestManagementHttpClient GetTestManagementHttpClient()
        {
            return vssConnection.GetClient<TestManagementHttpClient>();
        }
        #endregion

        #region Get Managers

        /// <summary>
        /// Gets work item finder.
        /// </summary>
        /// <returns>Work item finder.</returns>
        public WorkItemFinder GetWorkItemFinder()
        {
            // The finder and the manager are new objects on every call, and nothing here caches
            // them.
            return new WorkItemFinder(GetWorkItemTrackingHttpClient(), TeamProjectName, GetTestManagementHttpClient(), RelationTypes);
        }

        /// <summary>
        /// Gets a test case manager.
        /// </summary>
        /// <returns>Test case manager.</returns>
        public ITestCaseManager GetTestCaseManager()
        {
            // Builds its own finder rather than reusing one the caller may already hold, and
            // passes the full settings rather than only the project name.
            return new TestCaseManager(GetWorkItemTrackingHttpClient(), this.settings, GetWorkItemFinder(), GetTestManagementHttpClient(), RelationTypes);
        }
        #endregion
        #region Constructor & Authenticate
        
        /// <summary>
        /// Initializes a new instance of the <see cref="TfsConnector" /> class.
        /// </summary>
        /// <param name="settings">The settings.</param>
        public TfsConnector(SyncSettings settings)
        {
            // Runs before any connection object is created, so the Mono-specific setup is in place
            // for the credential and connection code below.
            MonoHelper.Initialize();
            this.settings = settings;
            this.relationTypesAccessor = new Lazy<RelationTypes>(() => new RelationTypes(GetWorkItemTrackingHttpClient()));

            // Credentials are chosen before the connection exists. GetCredentials throws for
            // interactive login on Mono, and in that case no connection is made.
            vssConnection = new VssConnection(this.settings.TfsCollectionUrl, GetCredentials());
            Authenticate();
        }

        private void Authenticate()
        {
            try
            {
                // On Mono the accept-languages list of the connection settings is emptied before
                // connecting.
                if (MonoHelper.IsRunningOnMono())
                    ((VssHttpRequestSettings)vssConnection.Settings).AcceptLanguages.Clear();
                // Blocks until the connection completes. A failure arrives as an
                // AggregateException, which the catch block hands to the tracker.
                vssConnection.ConnectAsync().Wait();
                EventTracker.TrackTfsAuthentication(settings.IsVsts, settings.IsInteractiveAuthentication, success: true);
            }
            catch (Exception e)
            {
                // Only errors the tracker counts as normal become a BelroDorException; anything
                // else is rethrown unchanged with its stack.
                if (EventTracker.IsNormalError(e))
                {
                    EventTracker.TrackTfsAuthentication(settings.IsVsts, settings.IsInteractiveAuthentication, success: false);
                    throw new BelroDorException("Unable to authenticate to the TFS/VSTS server.", e.FlattenAggregateException());
                }

                throw;
            }
        }

        private VssCredentials GetCredentials()
        {
            // Checked in order: interactive login, then VSTS, then the password length decides
            // between Windows and basic credentials.
            if (settings.IsInteractiveAuthentication)
            {
                if (MonoHelper.IsRunningOnMono())
                {
                    throw new BelroDorException("Interactive login is only supported on Windows. Please specify user name with the '--user' option.");
                }

                return new VssClientCredentials();
            }
            if (settings.IsVsts)
            {
                return new VssBasicCredential(settings.UserName, settings.Password);
            }
            // Example: a 12-character password leads to a Windows network credential, while a
            // password of 40 or more characters falls through to basic credentials below.
            if (settings.Password.Length < 40)
            {
                MonoHelper.FixAuthenticationModes(settings);
                return new VssCredentials(new WindowsCredential(new System.Net.NetworkCredential(settings.UserName, settings.Password)));
            }

            return new VssBasicCredential(settings.UserName, settings.Password);           
        }

        #endregion

        public void Dispose()
        {
            // A second Dispose call finds the connection null and does nothing.
            if (IsConnected)
            {
                this.vssConnection.Disconnect();
                this.vssConnection = null;
            }
        }
    }
}
