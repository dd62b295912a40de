/*
 * Fills an existing configuration object from JSON text and reformats JSON, optionally masking
 * sensitive data.
 */
namespace BelroDor.Configuration
{
    public interface IConfigDeserializer
    {
        void DeserializeTo(string jsonString, BelroDorConfiguration configuration, bool strictValidation);

        string GetFormattedJson(string jsonString, bool maskSensitiveData);
    }
}
