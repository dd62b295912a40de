/*
 * Field updaters first match a local test case for an update state and event filter, then compute
 * the value for that match through a placeholder resolver.
 */
namespace BelroDor.Integration.FieldUpdaters
{
    public enum FieldUpdateEventFilter
    {
        /// <summary>
        /// Default filter for Match, so callers that omit it get every event.
        /// </summary>
        All,
        AlwaysOnly,
        AllButAlways
    }

    public interface IFieldValueUpdater
    {
        FieldValueUpdaterMatch Match(Expressions.ILocalTestCaseExpressionInput localTestCaseExpressionInput, TestCaseUpdateState testCaseUpdateState, FieldUpdateEventFilter filter = FieldUpdateEventFilter.All);
        object GetValue(FieldValueUpdaterMatch match, IValuePlaceholderResolver resolver);
    }
}
