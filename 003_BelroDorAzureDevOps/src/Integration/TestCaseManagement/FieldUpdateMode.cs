/*
 * How a field is to be changed: not at all, added, or updated.
 */
namespace BelroDor.AzureDevOps.Integration.TestCaseManagement
{
    public enum FieldUpdateMode
    {
        None,
        Add,
        Update
    }
}
