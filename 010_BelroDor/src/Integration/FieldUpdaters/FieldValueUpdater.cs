/*
 * A conditional value for a field: a fixed value plus the condition and update event it applies
 * under, with string values expanded from the match's captures.
 */
using BelroDor.Configuration;
using BelroDor.Expressions;

namespace BelroDor.Integration.FieldUpdaters
{
    public class FieldValueUpdater : FieldValueUpdaterBase, IFieldValueUpdater
    {
        public object Value { get; }

        public FieldValueUpdater(ILocalTestCaseExpression condition, object value, FieldUpdateEvent fieldUpdateEvent) : base(condition, fieldUpdateEvent)
        {
            this.Value = value;
        }

        public override object GetValue(FieldValueUpdaterMatch match, IValuePlaceholderResolver resolver)
        {
            // Non-string values are returned untouched. Strings go through ValueEvaluator, where a
            // capture with a loader name is passed to the resolver's loader, and a null loader
            // result becomes an empty string.
            if (!(this.Value is string stringValue))
            {
                return this.Value;
            }

            return ValueEvaluator.GetValue(stringValue, match.Captures, (value, loaderName) => loaderName == null ? value : resolver.ApplyLoader(value, loaderName)?.ToString() ?? "");
        }

        public override string ToString()
        {
            return $"{this.FieldUpdateEvent}: {this.Condition} => {this.Value}";
        }
    }
}
