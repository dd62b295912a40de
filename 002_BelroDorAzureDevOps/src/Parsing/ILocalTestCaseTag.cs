/*
 * Minimal tag shape; analyzers match prefixes and values against its Name.
 */
namespace BelroDor.AzureDevOps.Parsing;

public interface ILocalTestCaseTag
{
    string Name { get; }
}
