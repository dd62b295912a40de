/*
 * Maps enum values of T to JSON strings and back, using each public enum field's Description
 * attribute text, or the field name when there is none. The constructor fills two lookup tables
 * once by reflection, and Read and Write only query them. A JSON string with no exact,
 * case-sensitive match reads as default(T). A value with no table entry, such as a numeric value
 * outside the declared fields, is written with ToString().
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelroDor.PublishTestResults.CucumberMessages
{
    internal class CucumberMessageEnumConverter<T> : JsonConverter<T> where T : struct, Enum
    {
        private readonly Dictionary<T, string> _enumToString = new Dictionary<T, string>();
        private readonly Dictionary<string, T> _stringToEnum = new Dictionary<string, T>();

        protected internal CucumberMessageEnumConverter()
        {
            var enumFields = typeof(T).GetFields(BindingFlags.Public | BindingFlags.Static);

            foreach (var field in enumFields)
            {
                var enumVal = (T)field.GetValue(null)!;

                var descriptionAttribute = field.GetCustomAttribute<DescriptionAttribute>();
                var description = descriptionAttribute?.Description ?? field.Name;

                // When two fields share a value, or two descriptions are equal, the later field
                // overwrites the earlier entry, so each table keeps the last one seen.
                _enumToString[enumVal] = description;
                _stringToEnum[description] = enumVal;
            }
        }

        public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // A JSON null is treated as an empty string, which normally matches no description and
            // so yields default(T).
            var str = reader.GetString() ?? "";
            if (!_stringToEnum.TryGetValue(str, out var ev))
                return default;

            return ev;
        }

        public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
        {
            writer.WriteStringValue(_enumToString.TryGetValue(value, out var str) ? str : value.ToString());
        }
    }
}
