using BelroDor.AzureDevOps.Plugins;

namespace BelroDor.AzureDevOps.Parsing;

/// <summary>
/// Also exposes CanProcess to report whether it accepts the args.
/// </summary>
public interface ILocalTestCaseContainerParser : IService<LocalTestCaseContainerParseArgs>
{
    /// <summary>
    /// Parses the provided local feature files and builds local test cases.
    /// </summary>
    ILocalTestCaseContainer Parse(LocalTestCaseContainerParseArgs args);
}
