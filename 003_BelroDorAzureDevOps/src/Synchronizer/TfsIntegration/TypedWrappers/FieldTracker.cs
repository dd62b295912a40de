/*
 * Tracks work item field values. The original values stay untouched, assignments go to a separate
 * updated map, and reads prefer the updated value. GetPatchDocument turns only real changes into
 * JSON Patch operations under /fields/.
 */
using System.Collections.Generic;
using Microsoft.VisualStudio.Services.WebApi.Patch;
using Microsoft.VisualStudio.Services.WebApi.Patch.Json;

namespace BelroDor.AzureDevOps.Synchronizer.TfsIntegration.TypedWrappers
{
    public class FieldTracker
    {
        private readonly IDictionary<string, object> updatedFields = new Dictionary<string, object>();
        private readonly IDictionary<string, object> originalFields;
        public object this[string fieldName]
        {
            get
            {
                object value;
                // Falls back to the original value; a name found in neither map fails the lookup
                // on the original fields.
                if (!updatedFields.TryGetValue(fieldName, out value))
                    return originalFields[fieldName];
                return value;
            }
            set
            {
                // Every assignment is recorded, even one equal to the original value;
                // GetUpdateMode filters those out later.
                updatedFields[fieldName] = value;
            }
        }

        public T Get<T>(string fieldName)
        {
            return (T)this[fieldName];
        }

        public T GetOriginalOrDefault<T>(string fieldName, T defaultValue = default(T))
        {
            object value;
            // Looks only at the starting values and ignores any pending update.
            if (!originalFields.TryGetValue(fieldName, out value))
                return defaultValue;
            return (T)value;
        }

        public T GetOrDefault<T>(string fieldName, T defaultValue = default(T))
        {
            object value;
            if (!updatedFields.TryGetValue(fieldName, out value))
            {
                if (!originalFields.TryGetValue(fieldName, out value))
                    return defaultValue;
            }
            return (T)value;
        }

        public void Set<T>(string fieldName, T value)
        {
            this[fieldName] = value;
        }

        public UpdateMode GetUpdateMode(string fieldName)
        {
            // Returns None when the field was never set or was set to a value equal to the
            // original, Update when an original exists, and Add otherwise. For example, an
            // original Title "A" set to "B" gives Update, and a field with no original gives Add.
            if (!updatedFields.TryGetValue(fieldName, out object updatedValue))
                return UpdateMode.None;

            var hasOldValue = originalFields.TryGetValue(fieldName, out object originalValue);
            if (hasOldValue && Equals(originalValue, updatedValue))
                return UpdateMode.None;
            return hasOldValue ? UpdateMode.Update : UpdateMode.Add;
        }

        public FieldTracker(IDictionary<string, object> originalFields = null)
        {
            // Without original fields, every field that is set becomes an Add operation.
            this.originalFields = originalFields ?? new Dictionary<string, object>();
        }

        public JsonPatchDocument GetPatchDocument()
        {
            var patchDocument = new JsonPatchDocument();
            foreach (var pair in updatedFields)
            {
                var updateMode = GetUpdateMode(pair.Key);
                if (updateMode == UpdateMode.None)
                    continue;

                // The path is the field name after /fields/, so System.Title becomes
                // /fields/System.Title.
                patchDocument.Add(new JsonPatchOperation()
                {
                    Operation = updateMode == UpdateMode.Update ? Operation.Replace : Operation.Add,
                    Path = "/fields/" + pair.Key,
                    Value = pair.Value
                });
            }

            return patchDocument;
        }
    }
}
