/*
 * Turns a JSON string into a new configuration or fills an existing one.
 */
namespace BelroDor.AzureDevOps.Configuration;

public interface IConfigDeserializer
{
    BelroDorConfiguration Deserialize(string jsonString);
    void DeserializeTo(string jsonString, BelroDorConfiguration configuration);
}
