/*
 * Extension methods that read typed values from a work item's Fields dictionary by field reference
 * name.
 */
using System;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;

namespace BelroDor.Integration.AzureDevOps.RestApi
{
    internal static class WorkItemHelper
    {
        public static TValue GetFieldValue<TValue>(this WorkItem workItem, string fieldName, TValue defaultValue = default)
        {
            // A missing field gives defaultValue. A present value is cast directly, so a value of
            // another type throws InvalidCastException.
            return workItem.Fields.TryGetValue(fieldName, out var value) ? (TValue)value : defaultValue;
        }

        public static DateTime GetCreatedDate(this WorkItem workItem)
        {
            // A missing created date comes back as DateTime.MinValue.
            return workItem.GetFieldValue("System.CreatedDate", DateTime.MinValue);
        }

        public static string GetTitle(this WorkItem workItem)
        {
            // Returns null when the title field is missing.
            return workItem.GetFieldValue<string>("System.Title");
        }

    }
}
