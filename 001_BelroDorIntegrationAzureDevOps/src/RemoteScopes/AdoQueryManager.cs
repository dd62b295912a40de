/*
 * Reads, updates and creates work item queries and query folders in the configured remote project
 * through the connection's work item tracking client, wrapping client failures in BelroDor
 * exceptions with specific error codes. GetQuerySafe turns a "query not found" failure into null,
 * and EnsureFolderPathExists relies on that null to decide which folders are missing. CreateQuery
 * splits a slash-separated path into parent folder and query, creates any missing parent folders,
 * then creates the query inside the parent.
 */
using System;
using System.Linq;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using Microsoft.VisualStudio.Services.Common;
using BelroDor.Integration;
using BelroDor.Integration.AzureDevOps.RemoteScopes;
using BelroDor.Utils;

namespace BelroDor.Integration.AzureDevOps.RemoteScopes
{
    public class AdoQueryManager
    {
        private IAdoConnection _adoConnection;
        private IBelroDorSettings _settings;

        // The default Shared Queries folder in team projects is named "Shared Queries", but teams may rename it.
        public const string DefaultSharedQueryRootFolder = "Shared Queries";

        public const int MaxWiqlLength = 32000;

        public AdoQueryManager(IAdoConnection _adoConnection, IBelroDorSettings _settings)
        {
            this._adoConnection = _adoConnection;
            this._settings = _settings;
        }

        /// <summary>
        /// Finds a default or only public root folder in the Queries section.
        /// </summary>
        public QueryHierarchyItem GetSharedRootFolder()
        {
            try
            {
                // Depth 0 asks for the root-level items only; the folder named
                // DefaultSharedQueryRootFolder is preferred, otherwise the first public folder
                // found is used.
                var result = _adoConnection.GetWorkItemTrackingHttpClient().GetQueries(_settings.RemoteProjectName, QueryExpand.Minimal, depth: 0);

                // by default, a shared root folder is named "Shared Queries"
                var sharedQueriesFolder = result.FirstOrDefault(q => q.IsFolder == true && q.IsPublic == true && q.Name == DefaultSharedQueryRootFolder)
                    ?? result.FirstOrDefault(q => q.IsFolder == true && q.IsPublic == true);

                // This exception is thrown inside the try, but the when filter below lets it pass
                // through instead of being rewrapped as GettingQueriesFolderError.
                if (sharedQueriesFolder == null)
                    throw new BelroDorException(ErrorCode.NoSharedQueriesRootFolder, $"Unable to find a root {DefaultSharedQueryRootFolder} folder.");

                return sharedQueriesFolder;
            }
            catch (Exception e) when (e is not BelroDorException)
            {
                throw new BelroDorException(ErrorCode.GettingQueriesFolderError, "Unable to load root Queries folders", e);
            }
        }

        public QueryHierarchyItem? GetQuerySafe(string queryPath)
        {
            try
            {
                // Null is returned only when an inner VssServiceException message starts with
                // TF401243; every other failure, including other aggregate errors, becomes
                // GetQueryError.
                return _adoConnection.GetWorkItemTrackingHttpClient().GetQuery(_settings.RemoteProjectName, queryPath, QueryExpand.Minimal);
            }
            // We get an AggregateException with a VssServiceException with message "TF401243: Could not find a query or query folder with path ... " when calling GetQuery for non-existent Query.
            catch (AggregateException e) when (e.InnerExceptions.Any(inner => inner is VssServiceException && inner.Message.StartsWith("TF401243")))
            {
                return null;
            }
            catch (Exception e)
            {
                throw new BelroDorIntegrationException(ErrorCode.GetQueryError, "Unable to get Query", e);
            }
        }

        public QueryHierarchyItem UpdateQuery(QueryHierarchyItem query, string queryPath)
        {
            try
            {
                return _adoConnection.GetWorkItemTrackingHttpClient().UpdateQuery(query, _settings.RemoteProjectName, queryPath);
            }
            catch (Exception e)
            {
                throw new BelroDorIntegrationException(ErrorCode.UpdateQueryError, "Unable to update Query. Please check if you have permissions to update the Query, see https://links.example/query-update-error for details.", e);
            }
        }

        public QueryHierarchyItem CreateQuery(QueryHierarchyItem query, string queryPath)
        {
            // For "Shared Queries/Team/My Query" the parent is "Shared Queries/Team"; a path
            // without a slash gives an empty parent, for which folder checking is skipped.
            var lastIndexOfSlash = queryPath.LastIndexOf('/');
            var parentFolder = lastIndexOfSlash < 0
                ? ""
                : queryPath.Substring(0, lastIndexOfSlash);

            EnsureFolderPathExists(parentFolder);
            return CreateQueryInternal(query, parentFolder);
        }

        private QueryHierarchyItem CreateQueryInternal(QueryHierarchyItem query, string folderPath)
        {
            try
            {
                return _adoConnection.GetWorkItemTrackingHttpClient().CreateQuery(query, _settings.RemoteProjectName, folderPath);
            }
            catch (Exception e)
            {
                throw new BelroDorIntegrationException(ErrorCode.CreateQueryError, "Unable to create Query", e);
            }
        }

        private void EnsureFolderPathExists(string folderPath)
        {
            // Checking the whole path first saves one lookup per segment when the folder already
            // exists.
            if (string.IsNullOrEmpty(folderPath) || GetQuerySafe(folderPath) != null) // folder exists if a folder query was queried successfully
                return;

            var pathSegments = folderPath.Split('/');
            // first segment is the "Shared Queries" folder. It always exists. -> start creating folders with the first subfolder
            var accumulatedFolderPath = pathSegments[0];
            foreach (var folderName in pathSegments.Skip(1))
            {
                var fullFolderPath = accumulatedFolderPath + "/" + folderName;
                // For "Shared Queries/A/B" this checks "Shared Queries/A" and creates A under
                // "Shared Queries" if needed, then checks and creates B under "Shared Queries/A";
                // parents must exist before children, hence the left-to-right walk.
                if (GetQuerySafe(fullFolderPath) == null)
                {
                    // The returned item is not needed; a failure here aborts the walk, so
                    // CreateQuery never reaches the query itself.
                    CreateQueryInternal(new QueryHierarchyItem { Name = folderName, IsFolder = true }, accumulatedFolderPath);
                }
                accumulatedFolderPath = fullFolderPath;
            }
        }
    }
}
