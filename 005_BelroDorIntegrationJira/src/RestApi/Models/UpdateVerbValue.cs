/*
 * Holds one update operation for a field. The constructor stores the value under the property
 * named by the verb, leaving the other four null.
 */
using System;
using UpdateVerbs = BelroDor.Integration.Jira.RestApi.Models.UpdateVerbValue.Verbs;

namespace BelroDor.Integration.Jira.RestApi.Models
{
    public class UpdateVerbValue
    {
        public UpdateVerbValue(UpdateVerbs verb, object value)
        {
            // Exactly one of the five properties receives the value. For example, Verbs.Add with
            // "x" sets Add to "x" and leaves Set, Remove, Edit and Clear null.
            switch (verb)
            {
                case UpdateVerbValue.Verbs.Add:
                    Add = value;
                    break;
                case UpdateVerbValue.Verbs.Remove:
                    Remove = value;
                    break;
                case UpdateVerbValue.Verbs.Set:
                    Set = value;
                    break;
                case UpdateVerbValue.Verbs.Edit:
                    Edit = value;
                    break;
                case UpdateVerbValue.Verbs.Clear:
                    Clear = value;
                    break;
                default:
                    // Reached only by an undefined enum value, such as (Verbs)7.
                    throw new NotSupportedException($"Not supported verb: {verb}");
            }
        }

        public object Set { get; }

        public object Add { get; }

        public object Remove { get; }

        public object Edit { get; }

        public object Clear { get; }

        public enum Verbs
        {
            Set,
            Add,
            Remove,
            Edit,
            Clear
        }
    }
}
