/*
 * For every scenario outline, builds one MSTest wrapper that runs all example rows in order inside
 * a single test, records each failing row, and throws all failures together at the end. It
 * rebuilds the names of the per-row methods from the outline, its example sets and their rows, and
 * pairs them with the row values by position. The calls it generates target RunExample helpers,
 * which OnMethodsAdded adds to the class once as a code snippet. Because DecorateScenarioOutline
 * always returns true, those helpers are present whenever a wrapper refers to them.
 */
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Linq;
using Gherkin.Ast;
using TechTalk.SpecFlow.Generator;
using TechTalk.SpecFlow.Generator.CodeDom;
using TechTalk.SpecFlow.Parser;
using TechTalk.SpecFlow.Generator.UnitTestConverter;
using TechTalk.SpecFlow.Tracing;
using TechTalk.SpecFlow.Utils;

namespace BelroDor.MTM.SpecFlowPlugin.Generator
{
    public class ScenarioOultineSequenceMsTestWrapperTestClassDecorator : MtmWrapperTestClassDecoratorBase
    {
        /// <summary>
        /// The test name is just the outline identifier, with variant and set parts appended in
        /// GetTestMethodName.
        /// </summary>
        private const string TEST_NAME_FORMAT = "{0}";

        public ScenarioOultineSequenceMsTestWrapperTestClassDecorator(CodeDomHelper codeDomHelper, string registeredName)
            : base(codeDomHelper, registeredName)
        {
        }

        protected override bool DecorateScenarioOutline(ScenarioOutline scenarioOutline, TestClassGenerationContext generationContext, string scenarioOutlineMethodName)
        {
            var testMethod = CreateMtmWraperTestMethod(scenarioOutline, generationContext, scenarioOutlineMethodName);

            
            // The generated local list collects one exception per failing row. Later rows still
            // run after a failure.
            testMethod.Statements.Add(new CodeVariableDeclarationStatement(typeof(List<Exception>), "errors",
                new CodeObjectCreateExpression(typeof(List<Exception>))));
            var errorsVar = new CodeVariableReferenceExpression("errors");

            // These delegates refer to methods named TestInitialize and TestTearDown on the
            // generated class, so those names must exist there for the output to compile.
            var initializeDelegate = new CodeDelegateCreateExpression(
                new CodeTypeReference(typeof(Action)),
                new CodeThisReferenceExpression(),
                "TestInitialize"
                );

            var cleanupDelegate = new CodeDelegateCreateExpression(
                new CodeTypeReference(typeof(Action)),
                new CodeThisReferenceExpression(),
                "TestTearDown"
                );

            // Headers come from the first Examples table and are used only to pick how many cells
            // of each row appear in the display text.
            var paramNames = scenarioOutline.Examples.First().TableHeader.Cells.Select(c => c.Value).ToArray();

            // Rows of all example sets are flattened in set order, then row order, which is the
            // same order GetScenarioOutlineMethodNames walks.
            var examples = scenarioOutline.Examples.SelectMany(e => e.TableBody.Select(r => r.Cells.Select(c => c.Value).ToArray())).ToArray();
            var scenarioOutlineMethodNames = GetScenarioOutlineMethodNames(scenarioOutline).ToArray();

            // Both sequences iterate the same sets and rows, so a mismatch means the two walks
            // disagree. In that case generation stops.
            if (examples.Length != scenarioOutlineMethodNames.Length)
                throw new InvalidOperationException();

            for (int i = 0; i < examples.Length; i++)
            {
                var example = examples[i];
                // Takes one cell per header column. For example, a row with 2, 3 and 5 under three
                // headers gives "2, 3, 5".
                var exampleParamsText = String.Join(", ", paramNames.Select((pn, i1) => example[i1]));

                var exampleDelegate = new CodeDelegateCreateExpression(
                        new CodeTypeReference(typeof (Action)),
                        new CodeThisReferenceExpression(),
                        scenarioOutlineMethodNames[i]
                    );

                // The first row gets no initialize and the last row gets no cleanup. With three
                // rows the pattern is: row 0 runs with cleanup only, row 1 with both, and row 2
                // with initialize only. So exactly one teardown and one setup separate each pair
                // of rows.
                testMethod.Statements.Add(
                    new CodeMethodInvokeExpression(
                        new CodeThisReferenceExpression(),
                        "RunExample",
                        exampleDelegate,
                        i != 0 ? initializeDelegate : new CodePrimitiveExpression(null),
                        i != (examples.Length - 1) ? cleanupDelegate : new CodePrimitiveExpression(null),
                        new CodePrimitiveExpression(exampleParamsText),
                        errorsVar
                ));
            }

            // Thrown only after all rows have run, so a single test result reports every failed
            // row at once.
            testMethod.Statements.Add(
                new CodeConditionStatement(
                    new CodeBinaryOperatorExpression(
                        new CodePropertyReferenceExpression(errorsVar, "Count"), 
                        CodeBinaryOperatorType.GreaterThan, 
                        new CodePrimitiveExpression(0)
                    ),
                    new CodeThrowExceptionStatement(new CodeObjectCreateExpression(typeof(AggregateException), errorsVar))
                )
            );

            return true;
        }

        
        protected override void OnMethodsAdded(TestClassGenerationContext generationContext)
        {
            // The list overload adds the exception for a failed row. The inner overload runs
            // initialize, then the example, then cleanup in a finally block, so cleanup also
            // follows a failing example. An exception from initialize skips both the example and
            // cleanup. Any failure is logged and wrapped in an AssertFailedException whose message
            // includes the row text.
            generationContext.TestClass.Members.Add(new CodeSnippetTypeMember(@"
        private void RunExample(System.Action exampleRunner, System.Action initialize, System.Action cleanup, string paramsText, System.Collections.Generic.List<System.Exception> result)
        {
            var ex = RunExample(exampleRunner, initialize, cleanup, paramsText);
            if (ex != null)
                result.Add(ex);
        }

        private System.Exception RunExample(System.Action exampleRunner, System.Action initialize, System.Action cleanup, string paramsText)
        {
            System.Console.WriteLine(""----------------"");
            System.Console.WriteLine(""Running Example: {0}"", paramsText);
            try
            {
                if (initialize != null)
                    initialize();
                try
                {
                    exampleRunner();
                }
                finally
                {
                    if (cleanup != null)
                        cleanup();
                }
                System.Console.WriteLine(""Example passed"");
                return null;
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine(""Example failed: {0}"", ex);
                return new Microsoft.VisualStudio.TestTools.UnitTesting.AssertFailedException(string.Format(""Example {0} failed: {1}"", paramsText, ex.Message), ex);
            }
        }
"));
        }

        /// <summary>
        /// Yields one name per row, in the same order as the rows flattened in
        /// DecorateScenarioOutline.
        /// </summary>
        private IEnumerable<string> GetScenarioOutlineMethodNames(ScenarioOutline scenarioOutline)
        {
            int exampleSetIndex = 0;
            foreach (var exampleSet in scenarioOutline.Examples)
            {
                var useFirstColumnAsName = CanUseFirstColumnAsName(exampleSet.TableBody);
                // A named set uses its own name. An unnamed set gets "ExampleSet <index>" only
                // when there is more than one unnamed set, otherwise no set part. The index counts
                // all sets, so unnamed sets placed first and third get indexes 0 and 2.
                var exampleSetIdentifier = string.IsNullOrEmpty(exampleSet.Name) ?
                                scenarioOutline.Examples.Count(es => string.IsNullOrEmpty(es.Name)) > 1 ?
                                             string.Format("ExampleSet {0}", exampleSetIndex).ToIdentifier() : null
                                : exampleSet.Name.ToIdentifier();
                foreach (var r in exampleSet.TableBody.Select((r, i) => new { Row = r, Index = i }))
                {
                    // "Variant <index>" restarts at 0 in each set because the index comes from
                    // that set's rows.
                    var variantName = useFirstColumnAsName ? r.Row.Cells.First().Value : ("Variant " + r.Index);
                    var testMethodName = GetTestMethodName(scenarioOutline, variantName, exampleSetIdentifier);
                    yield return testMethodName;
                }
                exampleSetIndex++;
            }
        }

        private static string GetTestMethodName(StepsContainer scenario, string variantName, string exampleSetIdentifier)
        {
            string testMethodName = string.Format(TEST_NAME_FORMAT, scenario.Name.ToIdentifier());
            
            if (variantName != null)
            {
                // Leading underscores are trimmed so the separator added below is not doubled. The
                // result has the form outline_variant, or outline_set_variant when a set
                // identifier exists.
                var variantSuffix = variantName.ToIdentifier().TrimStart('_');
                testMethodName = string.IsNullOrEmpty(exampleSetIdentifier)
                                     ? string.Format("{0}_{1}", testMethodName, variantSuffix)
                                     : string.Format("{0}_{1}_{2}", testMethodName, exampleSetIdentifier, variantSuffix);
            }
            return testMethodName;
        }

        private bool CanUseFirstColumnAsName(IEnumerable<TableRow> tableBody)
        {
            // A row with no cells has no first column to use.
            if (tableBody.Any(r => !r.Cells.Any()))
                return false;

            // The first column is used only when the identifiers of all first cells are distinct.
            // If two rows start with the same value, the names fall back to "Variant <index>".
            return tableBody.Select(r => r.Cells.First().Value.ToIdentifier()).Distinct().Count() == tableBody.Count();
        }
    }

}
