/*
 * When the parameter list step is shown; WhenUnusedParameters is zero.
 */
namespace BelroDor.Configuration;

public enum ShowParameterListStepOption
{
    WhenUnusedParameters,
    Never,
    Always
}
