/*
 * Works out which MSTest method the SpecFlow generator would produce for a scenario, so the
 * scenario can be linked to that automated test. FindTestMethod builds a private in-process
 * TestGenerator and uses it only to get the target namespace. Its feature generator registry
 * always supplies an MSTest unit test generator. The class and method names come from the feature
 * and scenario names, and the result pairs them with the project's assembly file name.
 */
using System.CodeDom;
using System.CodeDom.Compiler;
using BoDi;
using TechTalk.SpecFlow.Configuration;
using TechTalk.SpecFlow.Generator;
using TechTalk.SpecFlow.Generator.CodeDom;
using TechTalk.SpecFlow.Generator.Configuration;
using TechTalk.SpecFlow.Generator.Generation;
using TechTalk.SpecFlow.Generator.Interfaces;
using TechTalk.SpecFlow.Generator.Project;
using TechTalk.SpecFlow.Generator.UnitTestConverter;
using TechTalk.SpecFlow.Generator.UnitTestProvider;
using TechTalk.SpecFlow.Parser;
using TechTalk.SpecFlow.Tracing;
using TechTalk.SpecFlow.Utils;
using BelroDor.MTM.Interfaces;
using ScenarioDefinition = Gherkin.Ast.StepsContainer;

namespace BelroDor.MTM.Synchronizer
{
    public class SimpleTestMethodLocator : ITestMethodLocator
    {
        /// <summary>
        /// Exposes two non-public methods of SpecFlow's TestGenerator through reflection. It relies
        /// on TestGenerator having non-public instance methods of these names that take a single
        /// FeatureFileInput.
        /// </summary>
        private class InternalTestGenerator : TestGenerator
        {
            public InternalTestGenerator(
                SpecFlowConfiguration specFlowConfiguration, ProjectSettings projectSettings,
                ITestHeaderWriter testHeaderWriter, ITestUpToDateChecker testUpToDateChecker,
                IFeatureGeneratorRegistry featureGeneratorRegistry, CodeDomHelper codeDomHelper)
                : base(specFlowConfiguration, projectSettings, testHeaderWriter, testUpToDateChecker,
                    featureGeneratorRegistry, codeDomHelper, new SpecFlowGherkinParserFactory())
            {
            }

            public string GetTargetNamespace(FeatureFileInput featureFileInput)
            {
                // Exceptions thrown inside the reflected method arrive wrapped in a
                // TargetInvocationException.
                return
                    (string)typeof(TestGenerator).GetMethod("GetTargetNamespace",
                                                 System.Reflection.BindingFlags.Instance |
                                                 System.Reflection.BindingFlags.NonPublic)
                                                 .Invoke(this, new object[] { featureFileInput });
            }

            public CodeNamespace GenerateTestFileCode(FeatureFileInput featureFileInput)
            {
                return
                    (CodeNamespace)typeof(TestGenerator).GetMethod("GenerateTestFileCode",
                                                        System.Reflection.BindingFlags.Instance |
                                                        System.Reflection.BindingFlags.NonPublic)
                                                        .Invoke(this, new object[] { featureFileInput });
            }
        }

        private class StubFeatureGeneratorRegistry : IFeatureGeneratorRegistry
        {
            private readonly CodeDomHelper codeDomHelper;
            private readonly SpecFlowConfiguration specFlowConfiguration;

            public StubFeatureGeneratorRegistry(CodeDomHelper codeDomHelper, SpecFlowConfiguration specFlowConfiguration)
            {
                this.codeDomHelper = codeDomHelper;
                this.specFlowConfiguration = specFlowConfiguration;
            }

            /// <summary>
            /// Ignores the document and returns a new MSTest-based generator with an empty
            /// decorator registry on each call.
            /// </summary>
            public IFeatureGenerator CreateGenerator(SpecFlowDocument document)
            {
                IDecoratorRegistry decoratorRegistry = new DecoratorRegistry(new ObjectContainer());
                return new UnitTestFeatureGenerator(
                    new MsTestGeneratorProvider(codeDomHelper),
                    codeDomHelper,
                    specFlowConfiguration,
                    decoratorRegistry);
            }
        }

        private InternalTestGenerator CreateTestGenerator(ProjectSettings projectSettings)
        {
            // A new generator is built on every call, using the configuration from
            // ConfigurationLoader.GetDefault and C# code generation.
            SpecFlowConfiguration configuration = ConfigurationLoader.GetDefault();
            var codeDomHelper = new CodeDomHelper(CodeDomProviderLanguage.CSharp);
            var generatorInfo = new InProcGeneratorInfoProvider().GetGeneratorInfo();
            var testHeaderWriter = new TestHeaderWriter();
            var specFlowSteppAssemblyChecker = new TestUpToDateChecker(testHeaderWriter, generatorInfo, projectSettings);
            var featureGeneratorRegistry = new StubFeatureGeneratorRegistry(codeDomHelper, configuration);
            InternalTestGenerator testGenerator = new InternalTestGenerator(
                configuration,
                projectSettings,
                testHeaderWriter,
                specFlowSteppAssemblyChecker,
                featureGeneratorRegistry,
                codeDomHelper);
            return testGenerator;
        }

        public AutomationSettings FindTestMethod(SyncSettings settings, ScenarioDefinitionContext scenarioDefinitionContext)
        {
            SpecFlowProject specFlowProject = scenarioDefinitionContext.BddProject.AsSpecFlowProjectForSynchronizingAutomation();
            string projectFolder = scenarioDefinitionContext.BddProject.ProjectFolder;
            string defaultNamespace = specFlowProject.ProjectSettings.DefaultNamespace;
            // The assembly file name is the project's assembly name plus ".dll", so "Shop.Specs"
            // gives "Shop.Specs.dll".
            string assemblyFileName = specFlowProject.ProjectSettings.AssemblyName + ".dll";

            // Only the project folder and default namespace are carried into the generator's
            // settings.
            InternalTestGenerator testGenerator = CreateTestGenerator(new ProjectSettings
            {
                ProjectFolder = projectFolder,
                DefaultNamespace = defaultNamespace,
            });
            string targetNamespace = testGenerator.GetTargetNamespace(scenarioDefinitionContext.FeatureFileInput);

            // Example: target namespace "Shop.Specs", feature identifier "Checkout" and outline
            // identifier "PayByCard" in a SpecFlow+ Runner project give
            // "Shop.Specs.CheckoutFeature_MsTest._MtmWrapper_PayByCard".
            string testFeatureClassName = scenarioDefinitionContext.Feature.Name.ToIdentifier() + "Feature";
            if (scenarioDefinitionContext.BddProject.UsesSpecFlowPlusRunner)
                testFeatureClassName += "_MsTest";

            string testMethodName = scenarioDefinitionContext.ScenarioDefinition.Name.ToIdentifier();
            // Scenario outlines get the "_MtmWrapper_" prefix in front of the method name.
            if (scenarioDefinitionContext.IsScenarioOutline)
                testMethodName = "_MtmWrapper_" + testMethodName;

            return new AutomationSettings
            {
                AssemblyFileName = assemblyFileName,
                TestMethodName = targetNamespace + "." + testFeatureClassName + "." + testMethodName
            };
        }
    }
}
