/*
 * Gets or creates string values by key; each request carries a placeholder value and an optional
 * refresh age of its own.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace BelroDor.Telemetry
{
    public interface IUserStore
    {
        IDictionary<string, string> GetOrCreate(TimeSpan? refreshIfOlderThan, 
            params (string key, string placeHolderValue, TimeSpan? refreshIfOlderThan)[] requests);
    }
}
