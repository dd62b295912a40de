/*
 * Collects every item of a paged REST result by calling the retriever with each continuation token
 * until none is returned.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Services.WebApi;

namespace BelroDor.Integration.AzureDevOps.RestApi
{
    internal static class PagedListHelper
    {
        internal static List<TResult> GetAllPagedItems<TResult>(Func<string, PagedList<TResult>> pagedListRetriever)
        {
            // The first call passes a null token. A single page with no token is returned as is,
            // without copying. Pages of 100 and 40 items give one list of 140.
            var pagedList = pagedListRetriever(null);
            if (string.IsNullOrEmpty(pagedList.ContinuationToken))
                return pagedList;

            var result = new List<TResult>(pagedList);
            do
            {
                pagedList = pagedListRetriever(pagedList.ContinuationToken);
                result.AddRange(pagedList);
            } while (!string.IsNullOrEmpty(pagedList.ContinuationToken));

            return result;
        }
    }
}
