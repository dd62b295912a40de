/*
 * Extension methods that read typed field values from a work item and fall back to a default when
 * a field is absent.
 */
using System;

using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;

namespace BelroDor.AzureDevOps.TfsIntegration.TypedWrappers
{
    internal static class WorkItemHelper
    {
        public static TValue GetFieldValue<TValue>(this WorkItem workItem, string fieldName, TValue defaultValue = default(TValue)) 
        {
            if (workItem.Fields.TryGetValue(fieldName, out object obj))
            {
                // The cast throws InvalidCastException when the stored value has a different type,
                // for example a string read as a DateTime.
                return (TValue) obj;
            }

            return defaultValue;
        }

        public static DateTime GetCreatedDate(this WorkItem workItem)
        {
            return workItem.GetFieldValue(FieldIdentifiers.CreatedDate, default(DateTime));
        }

        public static string GetTitle(this WorkItem workItem)
        {
            return workItem.GetFieldValue<string>(FieldIdentifiers.Title, null);
        }
    }
}
