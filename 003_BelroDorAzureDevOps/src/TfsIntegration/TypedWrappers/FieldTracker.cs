/*
 * Layers pending field edits over a dictionary of original values. Reads prefer an edited value,
 * writes only touch the edit layer, and GetUpdates turns the edits into FieldUpdate entries,
 * skipping any whose value still equals the original.
 */
using System.Collections.Generic;
using BelroDor.AzureDevOps.Integration.TestCaseManagement;

namespace BelroDor.AzureDevOps.TfsIntegration.TypedWrappers
{
    public class FieldTracker
    {
        /// <summary>
        /// Holds every value set since construction; the original dictionary is only ever read.
        /// </summary>
        private readonly IDictionary<string, object> _updatedFields = new Dictionary<string, object>();
        private readonly IDictionary<string, object> _originalFields;

        public FieldTracker(IDictionary<string, object> originalFields = null)
        {
            _originalFields = originalFields ?? new Dictionary<string, object>();
        }

        public object this[string fieldName]
        {
            // A key in neither layer falls through to the original dictionary's indexer, which for
            // a Dictionary throws KeyNotFoundException.
            get => _updatedFields.TryGetValue(fieldName, out var value) ? value : _originalFields[fieldName];
            set => _updatedFields[fieldName] = value;
        }

        public T Get<T>(string fieldName)
        {
            // A direct cast: a missing key or a mismatched type throws, unlike GetOrDefault.
            return (T)this[fieldName];
        }

        /// <summary>
        /// Ignores edits and reads only the starting value.
        /// </summary>
        public T GetOriginalOrDefault<T>(string fieldName, T defaultValue = default(T))
        {
            return _originalFields.TryGetValue(fieldName, out var value) ? (T)value : defaultValue;
        }

        public T GetOrDefault<T>(string fieldName, T defaultValue = default(T))
        {
            return _updatedFields.TryGetValue(fieldName, out var value)
                ? (T)value
                : _originalFields.TryGetValue(fieldName, out var originalValue)
                    ? (T)originalValue
                    : defaultValue;
        }

        /// <summary>
        /// True once any value is set for the key, even one equal to the original; GetUpdateMode is
        /// the check that compares values.
        /// </summary>
        public bool HasChanged(string fieldName)
        {
            return _updatedFields.ContainsKey(fieldName);
        }

        public void Set<T>(string fieldName, T value)
        {
            this[fieldName] = value;
        }

        public IEnumerable<FieldUpdate> GetUpdates()
        {
            foreach (var field in _updatedFields)
            {
                var updateMode = GetUpdateMode(field.Key);
                if (updateMode != FieldUpdateMode.None)
                {
                    yield return new FieldUpdate(updateMode, field.Key, field.Value);
                }
            }
        }

        /// <summary>
        /// Example: with original Title "A", setting "A" gives None and setting "B" gives Update;
        /// setting a key absent from the original gives Add.
        /// </summary>
        public FieldUpdateMode GetUpdateMode(string fieldName)
        {
            if (!_updatedFields.TryGetValue(fieldName, out var value))
            {
                return FieldUpdateMode.None;
            }

            var hasOriginalValue = _originalFields.TryGetValue(fieldName, out var originalValue);
            if (hasOriginalValue && Equals(originalValue, value))
            {
                return FieldUpdateMode.None;
            }

            return hasOriginalValue ? FieldUpdateMode.Update : FieldUpdateMode.Add;
        }
    }
}
