/*
 * Wraps a case-insensitive configuration dictionary and resolves placeholders in a value each time
 * it is read, with a context type chosen by the subclass. TryGetValue is the single read path, and
 * the string and enum accessors build on it. Stored values stay raw, so the same key can resolve
 * differently for different contexts.
 */
namespace BelroDor.PublishTestResults;

using System;
using System.Collections.Generic;
using BelroDor.Configuration;

public abstract class TestResultPublishingSettings<TContext>
{
    private CaseInsensitiveKeyDictionary<object> _configSetting;

    protected abstract object ResolvePlaceholders(object configuredValue, TContext context, string defaultValueLoaderName);


    protected TestResultPublishingSettings(CaseInsensitiveKeyDictionary<object> _configSetting)
    {
        this._configSetting = _configSetting;
    }


    public IEnumerable<string> Keys => this._configSetting.Keys;

    /// <summary>
    /// Returns false only when the key is absent. A present key returns true even if resolution
    /// yields null.
    /// </summary>
    public bool TryGetValue(string key, TContext context, out object value, string defaultValueLoaderName = null)
    {
        value = null;


        if (!this._configSetting.TryGetValue(key, out var configuredValue))
        {
            return false;
        }

        value = this.ResolvePlaceholders(configuredValue, context, defaultValueLoaderName);
        return true;
    }

    public string GetStringValueOrNull(string key, TContext context, string defaultValueLoaderName = null)
    {
        if (this.TryGetValue(key, context, out var value, defaultValueLoaderName))
        {
            if (value == null)
            {
                return null;
            }

            return value.ToString();
        }

        return null;
    }

    public TEnum? GetEnumValue<TEnum>(string key, TContext context)
        where TEnum : struct
    {
        if (!this.TryGetValue(key, context, out var value))
        {
            // A missing key yields null through the nullable return type.
            return default;
        }

        // A value that is already of the enum type is returned as is. Any other value is converted
        // with ToString and parsed case-insensitively, and Enum.Parse throws on unknown names.
        if (value is TEnum)
        {
            return (TEnum)value;
        }

        var stringValue = value.ToString();

        return (TEnum)Enum.Parse(typeof(TEnum), stringValue, true);
    }
}
