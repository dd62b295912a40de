/*
 * Local test case with its tested rule, data rows, parameters and test count.
 */
namespace BelroDor.Parsing;

public interface ILocalTestCase : ILocalArtifact
{
    AcceptanceCriterion TestedRule { get; }
    LocalTestCaseDataRow[] DataRows { get; }
    string[] ParameterNames { get; }
    int TestCount {  get; }
}
