/*
 * Keeps a work item's fields as two dictionaries, holding the values as loaded and the values set
 * since, and turns the difference into a JSON Patch document. Reads look in the set values first
 * and fall back to the loaded ones. Writes only ever touch the set values, so the loaded snapshot
 * stays fixed. GetUpdateMode compares the two per field, and GetPatchDocument uses it to emit add
 * or replace operations only for fields whose value really changed.
 */
using System.Collections.Generic;
using Microsoft.VisualStudio.Services.WebApi.Patch;
using Microsoft.VisualStudio.Services.WebApi.Patch.Json;

namespace BelroDor.MTM.TfsIntegration.TypedWrappers
{
    internal class FieldTracker
    {
        private readonly IDictionary<string, object> originalFields;
        /// <summary>
        /// Every assignment lands here, even one equal to the original value. GetUpdateMode filters
        /// those out later.
        /// </summary>
        private readonly IDictionary<string, object> updatedFields = new Dictionary<string, object>();

        public object this[string fieldName]
        {
            get
            {
                object value;
                // A name absent from both dictionaries falls through to the original dictionary's
                // indexer, which for a Dictionary throws KeyNotFoundException.
                if (!updatedFields.TryGetValue(fieldName, out value))
                    value = originalFields[fieldName];

                return value;
            }
            set
            {
                updatedFields[fieldName] = value;
            }
        }

        /// <summary>
        /// Returns the field value as type T.
        /// </summary>
        /// <typeparam name="T">Field value type</typeparam>
        /// <param name="fieldName">Field name</param>
        /// <returns>Field value</returns>
        public T Get<T>(string fieldName)
        {
            // The cast only unboxes or converts by reference, so asking for a type other than the
            // stored one throws InvalidCastException.
            return (T) this[fieldName];
        }

        public T GetOriginalOrDefault<T>(string fieldName, T defaultValue = default(T))
        {
            object value;
            if (!originalFields.TryGetValue(fieldName, out value))
                return defaultValue;

            return (T)value;
        }

        public T GetOrDefault<T>(string fieldName, T defaultValue = default(T))
        {
            object value;
            // Lookup order is the set value, then the loaded value, then the supplied default.
            if (!updatedFields.TryGetValue(fieldName, out value))
            {
                object originalValue;
                if (!originalFields.TryGetValue(fieldName, out originalValue))
                    return defaultValue;

                return (T)originalValue;
            }

            return (T)value;
        }

        /// <summary>
        /// Set the value of a field as type T.
        /// </summary>
        /// <typeparam name="T">Field value type</typeparam>
        /// <param name="fieldName">Field name</param>
        /// <param name="value">A new field value</param>
        public void Set<T>(string fieldName, T value)
        {
            this[fieldName] = value;
        }

        public UpdateMode GetUpdateMode(string fieldName)
        {
            object updatedValue;
            if (!updatedFields.TryGetValue(fieldName, out updatedValue))
                return UpdateMode.None;

            object originalValue;
            var found = originalFields.TryGetValue(fieldName, out originalValue);

            // object.Equals compares strings and boxed numbers by value, so setting a title back
            // to its loaded text yields None. Example: loaded "A" and set "B" gives Update, while
            // a set value with no loaded entry gives Add.
            if (found && object.Equals(originalValue, updatedValue))
                return UpdateMode.None;

            return found ? UpdateMode.Update : UpdateMode.Add;
        }

        public FieldTracker(IDictionary<string, object> originalFields = null)
        {
            this.originalFields = originalFields ?? new Dictionary<string, object>();
        }

        public JsonPatchDocument GetPatchDocument()
        {
            var document = new JsonPatchDocument();
            foreach (var updatedField in this.updatedFields)
            {
                var updateMode = GetUpdateMode(updatedField.Key);
                if (updateMode == UpdateMode.None)
                    continue;
                // Each changed field becomes one operation at path /fields/<name>. With no changes
                // the returned document is empty.
                document.Add(new JsonPatchOperation
                {
                    Operation = updateMode == UpdateMode.Add ? Operation.Add : Operation.Replace,
                    Path = "/fields/" + updatedField.Key,
                    Value = updatedField.Value
                });
            }
            return document;
        }
    }
}
