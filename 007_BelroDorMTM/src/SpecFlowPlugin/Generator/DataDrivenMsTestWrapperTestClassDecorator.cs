/*
 * Builds, for each scenario outline tagged with a numeric test case id, an MSTest wrapper method
 * that takes its data from that TFS test case and calls the scenario outline method with values
 * from the current data row. DecorateFrom must run before DecorateScenarioOutline. It reads the
 * feature's @tfs: tag, stores the derived connection string in the field, and only then starts the
 * base class's walk over the outlines, which reads that field. CanDecorateFrom also requires the
 * tag, so features without it are not decorated at all.
 */
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Linq;
using Gherkin.Ast;
using TechTalk.SpecFlow.Generator;
using TechTalk.SpecFlow.Generator.CodeDom;
using TechTalk.SpecFlow.Parser;
using TechTalk.SpecFlow.Utils;

namespace BelroDor.MTM.SpecFlowPlugin.Generator
{
    public class DataDrivenMsTestWrapperTestClassDecorator : MtmWrapperTestClassDecoratorBase
    {
        /// <summary>
        /// Holds the collection URL and the URL-decoded project name joined by a semicolon. It is
        /// set by DecorateFrom and read for every outline of the same feature.
        /// </summary>
        private string tfsProjectConnectionString;

        public DataDrivenMsTestWrapperTestClassDecorator(CodeDomHelper codeDomHelper, string registeredName) : base(codeDomHelper, registeredName)
        {
        }

        public override bool CanDecorateFrom(TestClassGenerationContext generationContext)
        {
            return base.CanDecorateFrom(generationContext) &&
                   Utils.GetProjectUrl(generationContext.Feature) != null;
        }

        public override void DecorateFrom(TestClassGenerationContext generationContext)
        {
            var tfsProjectUrl = Utils.GetProjectUrl(generationContext.Feature);
            // Repeats the CanDecorateFrom check, so a direct call on a feature without a @tfs: tag
            // leaves the class unchanged.
            if (tfsProjectUrl == null)
                return;

            string tfsCollectionUrl, projectName;
            Utils.ParseTfsProjectUrl(tfsProjectUrl, out tfsCollectionUrl, out projectName);

            tfsProjectConnectionString = string.Format("{0};{1}", tfsCollectionUrl, projectName);

            base.DecorateFrom(generationContext);
        }

        protected override bool DecorateScenarioOutline(ScenarioOutline scenarioOutline, TestClassGenerationContext generationContext, string scenarioOutlineMethodName)
        {
            var paramNames = Utils.GetParams(scenarioOutline);
            var paramToMtmParamNameMappings = Utils.CreateParamToMtmParamNameMapping(scenarioOutline);

            // An outline without an "@tc:<digits>" tag gets no wrapper. Returning false means this
            // outline alone does not trigger OnMethodsAdded.
            var testCaseId = Utils.FindTestCaseIdFromTags(Utils.TestCaseTagPrefix, scenarioOutline.Tags);
            if (!testCaseId.HasValue)
                return false;

            var testMethod = CreateMtmWraperTestMethod(scenarioOutline, generationContext, scenarioOutlineMethodName);

            // The four arguments are the provider name, the connection string, the test case id as
            // the table name, and sequential row access. With this attribute the wrapper runs once
            // per data row.
            codeDomHelper.AddAttribute(testMethod, DATASOURCE_ATTR,
                new CodeAttributeArgument(new CodePrimitiveExpression("Microsoft.VisualStudio.TestTools.DataSource.TestCase")),
                new CodeAttributeArgument(new CodePrimitiveExpression(tfsProjectConnectionString)),
                new CodeAttributeArgument(new CodePrimitiveExpression(testCaseId.Value.ToString())),
                new CodeAttributeArgument(new CodeSnippetExpression("Microsoft.VisualStudio.TestTools.UnitTesting.DataAccessMethod.Sequential"))
                );

            var testMethodParams = new List<CodeExpression>();
            // Arguments follow the header order of the first Examples table. Each header is looked
            // up as the camel-case column name built by Utils.
            foreach (var param in paramNames)
            {
                string paramMtmName = paramToMtmParamNameMappings[param];
                testMethodParams.Add(GetParamExpression(paramMtmName));
            }
            // An empty string array is passed as the final argument, after one argument per
            // parameter.
            testMethodParams.Add(new CodeArrayCreateExpression(typeof(string), new CodePrimitiveExpression(0)));


            testMethod.Statements.Add(new CodeMethodInvokeExpression(
                new CodeThisReferenceExpression(),
                scenarioOutlineMethodName,
                testMethodParams.ToArray()));
            return true;
        }


        /// <summary>
        /// Left empty because the generated wrappers need no shared helper members.
        /// </summary>
        protected override void OnMethodsAdded(TestClassGenerationContext generationContext)
        {
        }

        private CodeExpression GetParamExpression(string mtmParamName)
        {
            // The generated expression yields "n/a" when the data row has no column with that
            // name. A parameter that is missing in the test case therefore does not make the
            // indexer throw.
            return new CodeSnippetExpression(string.Format("this.TestContext.DataRow.Table.Columns.Contains(\"{0}\") ? global::System.Convert.ToString(TestContext.DataRow[\"{1}\"]) : \"n/a\"", mtmParamName, mtmParamName));
        }
    }
}
