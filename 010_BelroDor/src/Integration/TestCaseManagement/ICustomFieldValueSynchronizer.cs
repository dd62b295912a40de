namespace BelroDor.Integration.TestCaseManagement
{
    // Work item fields have types attributed by the server when a value is added
    // not clear which situation is which 
    // https://learn.microsoft.com/en-us/rest/api/azure/devops/wit/fields/list?view=azure-devops-rest-7.2#fieldtype
    // https://learn.microsoft.com/en-us/rest/api/azure/devops/wit/work-item-fields/get?view=azure-devops-rest-7.2
    public enum FieldType
    {
        // shown as restricted, can update only using some other tool
        Restricted,

        // can be modified by using JSON patch document
        Standard,

        // depends on the collection process?
        Other
    }

    /// <summary>
    /// Add for a field with no value yet, Update for one that has a value, None when nothing
    /// changes.
    /// </summary>
    public enum FieldUpdateMode
    {
        None,
        Add,
        Update
    }

    public interface ICustomFieldValueSynchronizer
    {
        /// <summary>
        /// True when the work item has not yet been saved.
        /// </summary>
        bool IsNew { get; }
        /// <summary>
        /// True when a field value has been set since loading and a save is needed.
        /// </summary>
        bool IsDirty { get; }

        void SetCustomFieldValue(string fieldIdentifier, object value);
    }
}
