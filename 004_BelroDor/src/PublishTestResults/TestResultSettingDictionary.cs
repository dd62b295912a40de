/*
 * Wraps a case-insensitive settings dictionary and resolves placeholders in each value as it is
 * read, through the context's ValuePlaceholderResolver. Resolution happens on every lookup, so
 * results reflect the context at call time. The string and enum accessors both build on
 * TryGetValue.
 */
using System;
using System.Collections.Generic;
using BelroDor.Configuration;
using BelroDor.Utils;

namespace BelroDor.PublishTestResults
{
    public class TestResultSettingDictionary
    {
        private readonly CaseInsensitiveKeyDictionary<object> _configSetting;
        private readonly IPublishTestResultContext _context;
        
        public IEnumerable<string> Keys
        {
            get
            {
                return _configSetting.Keys;
            }
        }

        public TestResultSettingDictionary(CaseInsensitiveKeyDictionary<object> configSetting, IPublishTestResultContext context)
        {
            _configSetting = configSetting;
            _context = context;
        }

        public bool TryGetValue(string key, out object value, Dictionary<string, Func<IPublishTestResultContext, string, string>> additionalReplaces = null, string newLine = null)
        {
            value = null;

            // A missing key returns false with a null value, and the resolver is not called.
            if (!_configSetting.TryGetValue(key, out object rawValue))
                return false;

            // Extra replacement functions and the newline text are passed straight to the
            // resolver.
            value = _context.ValuePlaceholderResolver.ResolveTestResultPlaceholders(_context, rawValue, additionalReplaces, newLine);
            return true;
        }

        public string GetStringValueOrNull(string key, Dictionary<string, Func<IPublishTestResultContext, string, string>> additionalReplaces = null, string newLine = null)
        {
            if (TryGetValue(key, out object value, additionalReplaces, newLine))
                return value?.ToString();

            return null;
        }

        public TEnum? GetEnumValue<TEnum>(string key, Dictionary<string, Func<IPublishTestResultContext, string, string>> additionalReplaces = null, string newLine = null) where TEnum: struct
        {
            if (!TryGetValue(key, out object value, additionalReplaces, newLine))
            {
                return null;
            }

            // A value already of the enum type is returned as is without parsing.
            if (value is TEnum enumValue)
            {
                return enumValue;
            }
            
            string valueStr = value.ToString();
            // Parsing ignores case, so "failed" matches Failed; numeric strings also parse, and
            // unknown names make Enum.Parse throw ArgumentException.
            return (TEnum)Enum.Parse(typeof(TEnum), valueStr, true);
        }
    }
}
