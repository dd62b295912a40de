using System.Collections.Generic;
using System.Linq;

namespace BelroDor.Configuration
{
    /// <summary>
    /// Represents a single field write configuration during the publishing
    /// </summary>
    public class FieldUpdateValueConfiguration
    {
        public const string OTHERWISE_CASE = "otherwise";

        /// <summary>
        /// The condition for the field update. If not specified the field is written always. (If there are multiple configurations for the same field the first with matching condition is used.)
        /// </summary>
        /// <value>The write condition.</value>
        public string Condition { get; set; }

        public object Value { get; set; }

        public bool? RemoveMatchingTags { get; set; }

        public Dictionary<string, object> ConditionalValue { get; set; }

        public FieldUpdateEvent Update { get; set; } = FieldUpdateEvent.Always;

        public bool IsConditionalValueSpecified => ConditionalValue != null && ConditionalValue.Any();

        public void CheckConfiguration()
        {
            // Value and a non-empty ConditionalValue exclude each other; an empty ConditionalValue
            // dictionary counts as absent and may sit beside Value.
            if (Value != null && IsConditionalValueSpecified)
            {
                throw new BelroDorConfigurationException(ConfigErrorCode.FieldUpdateBothValueAndConditionalValueSpecified, "Either 'value' or 'conditionalValue' has to be specified for 'synchronization/updates', but you cannot specify both.");
            }

            // Any explicit RemoveMatchingTags, even false, is rejected unless Update is Always,
            // which is also the default.
            if (RemoveMatchingTags.HasValue && Update != FieldUpdateEvent.Always)
            {
                throw new BelroDorConfigurationException(ConfigErrorCode.FieldUpdateRemoveMatchingTagsSpecifiedForNonAlways, "The 'removeMatchingTags' can only be used for 'synchronization/updates' if 'update' is set to 'always' or not specified.");
            }
        }

        /// <summary>
        /// Lets a bare string stand for an update that has only a Value and no condition.
        /// </summary>
        public static explicit operator FieldUpdateValueConfiguration(string value) => new FieldUpdateValueConfiguration { Value = value };
    }
}
