/*
 * Turns one field's update configuration into an updater for the given command context.
 */
using BelroDor.Configuration;
using BelroDor.Synchronization;

namespace BelroDor.Integration.FieldUpdaters;

public interface IFieldUpdateConfigurationParser
{
    IFieldUpdater Parse(string fieldNameOrId, FieldUpdateValueConfiguration fieldValueUpdateConfig, ICommandContext context);
}
