/*
 * One update operation on a field: the constructor stores the value under exactly one of five verb
 * properties.
 */
using System;

namespace BelroDor.AzureDevOps.JiraIntegration.RestApi.Models
{
    public class UpdateVerbValue
    {  
        public enum Verbs
        {
            Set,
            Add,
            Remove,
            Edit,
            Clear
        }
        /// <summary>
        /// The other four properties stay null, and the shared settings drop nulls, so new
        /// UpdateVerbValue(Verbs.Add, "x") serializes as {"add":"x"} and a null value yields {}. A
        /// verb outside the enum, such as (Verbs)7, throws NotSupportedException.
        /// </summary>
        public UpdateVerbValue(Verbs verb, object value)
        {
            switch (verb)
            {
                case Verbs.Add:
                    Add = value;
                    break;
                case Verbs.Remove:
                    Remove = value;
                    break;
                case Verbs.Set:
                    Set = value;
                    break;
                case Verbs.Edit:
                    Edit = value;
                    break;
                case Verbs.Clear:
                    Clear = value;
                    break;
                default:
                    throw new NotSupportedException($"Not supported verb: {verb}");
            }
        }

        public object Set { get; }
        public object Add { get; }
        public object Remove { get; }
        public object Edit { get; }
        public object Clear { get; }
    }
}
