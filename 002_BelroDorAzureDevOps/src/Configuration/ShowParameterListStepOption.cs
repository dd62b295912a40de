/*
 * Enum of when to show a parameter list step, with WhenUnusedParameters as the zero default.
 */
namespace BelroDor.AzureDevOps.Configuration;

public enum ShowParameterListStepOption
{
    WhenUnusedParameters,
    Never,
    Always
}
