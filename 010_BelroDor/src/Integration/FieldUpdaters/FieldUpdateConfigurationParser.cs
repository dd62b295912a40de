/*
 * Turns a field-update configuration into field updaters, one CustomFieldUpdater per configured
 * field name or id. Each entry's condition, value and conditional values are parsed into an
 * ordered list of FieldValueUpdater objects that share the entry's update event. Whether matching
 * tags are removed is decided from that event.
 */
using System.Collections.Generic;
using System.Linq;
using BelroDor.Configuration;
using BelroDor.Expressions;
using BelroDor.Synchronization;

namespace BelroDor.Integration.FieldUpdaters
{
    public class FieldUpdateConfigurationParser : IFieldUpdateConfigurationParser
    {
        private readonly IValuePlaceholderResolver _placeholderResolver;

        public FieldUpdateConfigurationParser(IValuePlaceholderResolver placeholderResolver)
        {
            this._placeholderResolver = placeholderResolver;
        }
        public IEnumerable<FieldUpdater> Parse(FieldUpdateConfiguration configuration, CommandContext context)
        {
            var list = new List<FieldUpdater>();

            // Entries are parsed in enumeration order, and an entry that throws aborts the whole
            // call, so no partial list is returned.
            foreach (var kvp in configuration)
            {
                var updater = this.Parse(kvp.Key, kvp.Value, context);
                list.Add(updater);
            }

            return list;
        }

        IFieldUpdater IFieldUpdateConfigurationParser.Parse(string fieldNameOrId, FieldUpdateValueConfiguration fieldValueUpdateConfig, ICommandContext context)
        {
            return this.Parse(fieldNameOrId, fieldValueUpdateConfig, context.AsCommandContext());
        }

        public FieldUpdater Parse(string fieldNameOrId, FieldUpdateValueConfiguration fieldValueUpdateConfig, CommandContext context)
        {
            var configEvent = fieldValueUpdateConfig.Update;

            var valueUpdaters = LocalTestCaseExpressionParser
                .ParseConditionalValues<object>(fieldValueUpdateConfig.Condition, fieldValueUpdateConfig.Value, fieldValueUpdateConfig.ConditionalValue, context)
                .Select(cv => new FieldValueUpdater(cv.Item1, cv.Item2, configEvent))
                .Cast<IFieldValueUpdater>()
                .ToArray();

            // Tag removal applies only to AlwaysSync fields and is on unless RemoveMatchingTags is
            // explicitly false. An OnCreate entry therefore gives false whatever the setting.
            var removeTags = (configEvent == FieldUpdateEvent.AlwaysSync) && fieldValueUpdateConfig.RemoveMatchingTags.GetValueOrDefault(true);

            // If parsing yields no value updaters, the FieldUpdater base constructor throws
            // ArgumentException.
            return new CustomFieldUpdater(fieldNameOrId, valueUpdaters, this._placeholderResolver, removeTags);
        }
    }
}
