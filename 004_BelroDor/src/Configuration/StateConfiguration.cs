/*
 * Holds two optional strings, SetValueOnChangeTo and Condition; CheckConfiguration has an empty
 * body.
 */
#nullable enable


namespace BelroDor.Configuration;

public class StateConfiguration
{
    public string? SetValueOnChangeTo { get; set; }

    public string? Condition { get; set; }

    /// <exception cref="BelroDorConfigurationException"></exception>
    public void CheckConfiguration()
    {
    }
}
