/*
 * Collects every page from an API that uses continuation tokens. It calls the retriever with null
 * first, then keeps calling it with each returned token until a token is null or empty, and joins
 * the pages in order.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Services.WebApi;

namespace BelroDor.AzureDevOps.TfsIntegration.Services
{
    internal static class PagedListHelper
    {
        internal static List<TResult> GetAllPagedItems<TResult>(Func<string, PagedList<TResult>> pagedListRetriever)
        {
            var result = pagedListRetriever.Invoke(null);
            if (string.IsNullOrEmpty(result.ContinuationToken))
            {
                // A single page is returned as it is, without a copy.
                return result;
            }

            // Copies the first page so later pages can be appended to the copy.
            var combinedList = new List<TResult>(result);
            do
            {
                result = pagedListRetriever(result.ContinuationToken);
                combinedList.AddRange(result);
            } while (!string.IsNullOrEmpty(result.ContinuationToken));

            return combinedList;
        }
    }
}
