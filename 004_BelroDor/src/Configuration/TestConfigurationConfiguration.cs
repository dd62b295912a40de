/*
 * Names a test configuration by exactly one of name or id; CheckConfiguration throws when both or
 * neither are given, and treats a whitespace name as absent.
 */
namespace BelroDor.Configuration;

public class TestConfigurationConfiguration
{
    public string? Name { get; set; }

    public int? Id { get; set; }

    public void CheckConfiguration()
    {
        if (!string.IsNullOrWhiteSpace(Name) && Id.HasValue || string.IsNullOrWhiteSpace(Name) && !Id.HasValue)
        {
            throw new BelroDorConfigurationException(ConfigErrorCode.TestConfigurationBothNameAndIdSpecified, "Either 'name' or 'id' must be specified for 'testConfiguration' configuration.");
        }
    }
}
