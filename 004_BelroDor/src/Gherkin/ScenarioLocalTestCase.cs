/*
 * Wraps a Gherkin scenario as a local test case, together with its feature, optional rule and
 * tags. The constructor computes two values once from the scenario outline's examples tables: the
 * data rows, one per body row across all tables, and the parameter names. Both are null for a
 * plain scenario. For tag-expression evaluation, the class yields one sub-input per examples
 * block, unless DisableExamplesBlockTagEvaluation is set. Background steps are listed with the
 * feature's first and then the rule's.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gherkin.Ast;
using BelroDor.Expressions;
using BelroDor.Parsing;
using BelroDor.Projects;

namespace BelroDor.Gherkin;

public class ScenarioLocalTestCase : ILocalTestCase, ILocalArtifact, ISubLocalTestCaseExpressionInputProvider
{
    public ScenarioLocalTestCase(
        Scenario scenario, Feature feature, IdLink idLink, ILocalArtifactTag[] tags, Rule? rule)
    {
        Scenario = scenario ?? throw new ArgumentNullException(nameof(scenario));
        Feature = feature;
        IdLink = idLink;
        Rule = rule;
        Tags = tags ?? [];
        // These helpers read Scenario through IsScenarioOutline, so they must run after Scenario
        // is assigned.
        DataRows = GetParamData();
        ParameterNames = GetParameterNames();
        TestedRule = rule == null ? null : new AcceptanceCriterion(rule.Name, rule.Description);
    }

    public Scenario Scenario { get; }
    public Rule? Rule { get; }
    public Feature Feature { get; }
    public ILocalArtifactTag[] Tags { get; }
    public string? Name => Scenario.Name;
    public string? Description => Scenario.Description;
    public IdLink IdLink { get; }
    public AcceptanceCriterion? TestedRule { get; }

    public ScenarioOutline? ScenarioOutline => Scenario as ScenarioOutline;

    public bool IsScenarioOutline => Scenario is ScenarioOutline;

    public LocalTestCaseDataRow[]? DataRows { get; }

    public string[]? ParameterNames { get; }
    /// <summary>
    /// Counts body rows over all examples tables, and a plain scenario counts as 1. For example,
    /// blocks of 3 and 2 rows give 5, while an outline whose tables have no body rows gives 0.
    /// </summary>
    public int TestCount => ScenarioOutline?.Examples.SelectMany(e => e.TableBody ?? []).Count() ?? 1;

    public bool DisableExamplesBlockTagEvaluation { get; set; }

    private LocalTestCaseDataRow[]? GetParamData()
    {
        if (!IsScenarioOutline)
        {
            return null;
        }

        if (ScenarioOutline!.Examples == null)
        {
            return [];
        }

        // Rows from every examples block are flattened in order. Zip pairs header and row cells by
        // position and stops at the shorter, so header a,b,c with row 1,2 yields only a=1 and b=2.
        return ScenarioOutline.Examples.SelectMany(
            example => example.TableBody ?? [],
            (example, exampleRow) =>
                new LocalTestCaseDataRow(example.TableHeader.Cells.Zip(
                    exampleRow.Cells,
                    (h, v) =>
                        new KeyValuePair<string, string>(h.Value, v.Value)))).ToArray();
    }

    private string[]? GetParameterNames()
    {
        if (!IsScenarioOutline)
        {
            return null;
        }

        if (ScenarioOutline!.Examples == null)
        {
            return [];
        }

        // Only the first examples table's header is used, and headers of later blocks are not
        // compared with it.
        var firstExamples = ScenarioOutline.Examples.FirstOrDefault();
        if (firstExamples?.TableHeader == null)
        {
            return [];
        }

        return firstExamples.TableHeader.Cells.Select(c => c.Value).ToArray();
    }

    private class ScenarioOutlineExamplesExpressionInput : ILocalTestCaseExpressionInput
    {
        public ScenarioOutlineExamplesExpressionInput(ScenarioLocalTestCase scenarioLocalTestCase, ISourceReference sourceReference, Examples examples)
        {
            SourceReference = sourceReference;

            // Examples tag names lose their leading '@', so "@slow" becomes "slow", while scenario
            // tag names are taken as stored.
            Tags = scenarioLocalTestCase.Tags.Select(t => t.Name)
                .Concat(examples.Tags?.Select(t => t.Name.TrimStart('@')) ?? Enumerable.Empty<string>()).ToArray();
            Name = scenarioLocalTestCase.Name;
        }

        public ISourceReference? SourceReference { get; }
        public IEnumerable<string> Tags { get; }
        public string? Name { get; }
    }

    internal IEnumerable<(Step Step, Background Background)> GetBackgroundSteps()
    {
        // Each step is paired with the background it came from, and feature steps are yielded
        // before rule steps.
        var featureBackground = Feature.GetBackground();
        if (featureBackground != null)
        {
            foreach (var step in featureBackground.Steps)
            {
                yield return (step, featureBackground);
            }
        }

        var ruleBackground = Rule?.GetBackground();
        if (ruleBackground != null)
        {
            foreach (var step in ruleBackground.Steps)
            {
                yield return (step, ruleBackground);
            }
        }
    }

    /// <summary>
    /// Forwards to the protected virtual method so subclasses can change the sub-inputs.
    /// </summary>
    IEnumerable<ILocalTestCaseExpressionInput> ISubLocalTestCaseExpressionInputProvider.GetSubInputs(ISourceDocument sourceDocument)
        => GetSubInputs(sourceDocument);

    protected virtual IEnumerable<ILocalTestCaseExpressionInput> GetSubInputs(ISourceDocument sourceDocument)
    {
        // Because this is an iterator, the flag is read when enumeration starts, not when the
        // method is called.
        if (DisableExamplesBlockTagEvaluation)
        {
            yield break;
        }

        if (IsScenarioOutline)
        {
            if (!ScenarioOutline!.Examples.Any())
            {
                yield break;
            }

            foreach (var examples in ScenarioOutline.Examples)
            {
                yield return new ScenarioOutlineExamplesExpressionInput(this, sourceDocument.SourceReference, examples);
            }
        }
    }
}
