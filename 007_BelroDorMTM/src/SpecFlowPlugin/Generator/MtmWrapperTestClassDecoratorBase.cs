/*
 * Shared base for the wrapper decorators. As a class decorator it walks every scenario outline of
 * the feature and lets the subclass add a wrapper per outline. If at least one wrapper was added,
 * it then calls OnMethodsAdded exactly once. CreateMtmWraperTestMethod builds the common shell: a
 * public MSTest test method named with the wrapper prefix and the outline identifier, with a
 * description, a feature title property and the "MtmWrapper" category. As a method decorator it
 * acts only in SpecRun mode, where it puts the same category on each test method it is given.
 */
using System;
using System.CodeDom;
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
    public abstract class MtmWrapperTestClassDecoratorBase : ITestClassDecorator, ITestMethodDecorator
    {
        protected const string TESTFIXTURE_ATTR = "Microsoft.VisualStudio.TestTools.UnitTesting.TestClassAttribute";
        protected const string TEST_ATTR = "Microsoft.VisualStudio.TestTools.UnitTesting.TestMethodAttribute";
        protected const string PROPERTY_ATTR = "Microsoft.VisualStudio.TestTools.UnitTesting.TestPropertyAttribute";
        protected const string TESTFIXTURESETUP_ATTR = "Microsoft.VisualStudio.TestTools.UnitTesting.ClassInitializeAttribute";
        protected const string TESTFIXTURETEARDOWN_ATTR = "Microsoft.VisualStudio.TestTools.UnitTesting.ClassCleanupAttribute";
        protected const string TESTSETUP_ATTR = "Microsoft.VisualStudio.TestTools.UnitTesting.TestInitializeAttribute";
        protected const string TESTTEARDOWN_ATTR = "Microsoft.VisualStudio.TestTools.UnitTesting.TestCleanupAttribute";
        protected const string IGNORE_ATTR = "Microsoft.VisualStudio.TestTools.UnitTesting.IgnoreAttribute";
        protected const string TESTCATEGORY_ATTR = "Microsoft.VisualStudio.TestTools.UnitTesting.TestCategoryAttribute";
        protected const string DESCRIPTION_ATTR = "Microsoft.VisualStudio.TestTools.UnitTesting.DescriptionAttribute";
        protected const string DATASOURCE_ATTR = "Microsoft.VisualStudio.TestTools.UnitTesting.DataSourceAttribute";
        protected const string FEATURE_TITILE_PROPERTY_NAME = "FeatureTitle";
        protected const string TESTCONTEXT_TYPE = "Microsoft.VisualStudio.TestTools.UnitTesting.TestContext";


        /// <summary>
        /// Set once in the constructor. It is the only gate for the method-decorator behaviour
        /// below.
        /// </summary>
        protected readonly bool isSpecRunMode;
        protected readonly CodeDomHelper codeDomHelper;

        /// <summary>
        /// Must return true only when a member was added to the test class, because that result
        /// decides whether OnMethodsAdded runs.
        /// </summary>
        protected abstract bool DecorateScenarioOutline(ScenarioOutline scenarioOutline, TestClassGenerationContext generationContext, string scenarioOutlineMethodName);


        protected MtmWrapperTestClassDecoratorBase(CodeDomHelper codeDomHelper, string registeredName)
        {
            this.codeDomHelper = codeDomHelper;
            // Any registration name containing "SpecRun", such as "BelroDor.MTM.SpecRun", turns on
            // SpecRun mode.
            this.isSpecRunMode = registeredName.Contains("SpecRun");
        }

        public virtual bool CanDecorateFrom(TestClassGenerationContext generationContext)
        {
            // Requires at least one outline and an existing TestClass attribute, looked up by its
            // full type name. A class that is not yet marked as an MSTest class is skipped.
            return generationContext.Feature.ScenarioDefinitions.OfType<ScenarioOutline>().Any() &&
                   HasAttribute(generationContext.TestClass, TESTFIXTURE_ATTR);
        }

        public virtual void DecorateFrom(TestClassGenerationContext generationContext)
        {
            // Collected across all outlines so that OnMethodsAdded adds its members once per
            // class, not once per outline.
            bool methodsAdded = false;
            foreach (var scenarioOutline in generationContext.Feature.ScenarioDefinitions.OfType<ScenarioOutline>())
            {
                // The same identifier names the wrapper (after the prefix), and subclasses use it
                // as the target or base name of the methods the wrapper calls.
                var scenarioOutlineMethodName = scenarioOutline.Name.ToIdentifier();
                if (DecorateScenarioOutline(scenarioOutline, generationContext, scenarioOutlineMethodName))
                    methodsAdded = true;
            }
            if (methodsAdded)
            {
                OnMethodsAdded(generationContext);
            }
        }

        protected virtual CodeMemberMethod CreateMtmWraperTestMethod(ScenarioOutline scenarioOutline, TestClassGenerationContext generationContext, string scenarioOutlineMethodName)
        {
            var testMethod = new CodeMemberMethod();
            // The method is added to the class first and then returned. Callers add further
            // attributes and the body statements to the same instance.
            generationContext.TestClass.Members.Add(testMethod);
            // Utils.ScenarioOutlineMethodPrefix keeps the wrapper's name distinct from the plain
            // outline identifier that it calls.
            testMethod.Name = Utils.ScenarioOutlineMethodPrefix + scenarioOutlineMethodName;
            testMethod.Attributes = MemberAttributes.Public;
            codeDomHelper.AddAttribute(testMethod, TEST_ATTR);
            codeDomHelper.AddAttribute(testMethod, DESCRIPTION_ATTR, scenarioOutline.Name);
            codeDomHelper.AddAttribute(testMethod, PROPERTY_ATTR, FEATURE_TITILE_PROPERTY_NAME, generationContext.Feature.Name);
            codeDomHelper.AddAttribute(testMethod, TESTCATEGORY_ATTR, "MtmWrapper");
            
            return testMethod;
        }

        protected bool HasAttribute(CodeTypeMember codeTypeDeclaration, string attributeTypeName)
        {
            // Matches only on the exact declared name string. An attribute declared under its
            // short name would not be found.
            return codeTypeDeclaration.CustomAttributes.OfType<CodeAttributeDeclaration>().Any(a => a.Name == attributeTypeName);
        }

        protected abstract void OnMethodsAdded(TestClassGenerationContext generationContext);

        /// <summary>
        /// Independent of the method passed in: in SpecRun mode every offered test method is
        /// accepted, and otherwise none is.
        /// </summary>
        public bool CanDecorateFrom(TestClassGenerationContext generationContext, CodeMemberMethod testMethod)
        {
            return isSpecRunMode;
        }

        public void DecorateFrom(TestClassGenerationContext generationContext, CodeMemberMethod testMethod)
        {
            // Adds the category unconditionally, so it relies on CanDecorateFrom having returned
            // true first.
            codeDomHelper.AddAttribute(testMethod, TESTCATEGORY_ATTR, "MtmWrapper");
        }

        public int Priority
        {
            get { return 1; }
        }
    }
}
