/*
 * Provides test result loaders and registers eleven default ones, covering TRX, NUnit 2 and 3 XML,
 * Behave, PyTest-BDD, Cucumber JSON and several JUnit-style XML variants. Each loader shown here
 * decides in CanProcess, from the configured file format and the file extension, whether it
 * accepts a file.
 */
using BelroDor.AzureDevOps.Plugins;
using BelroDor.AzureDevOps.Tracing;

namespace BelroDor.AzureDevOps.PublishTestResults.Loaders
{
    public class TestResultLoaderProvider : ServiceProviderBase<ITestResultLoader, TestResultLoaderProviderArgs>
    {
        public TestResultLoaderProvider(IBelroDorTracer tracer)
        {
            RegisterDefault(new TrxLoader());
            RegisterDefault(new HiptestResultLoader());
            RegisterDefault(new PythonBehaveResultLoader());
            RegisterDefault(new PyTestBddResultLoader());
            RegisterDefault(new CucumberJavaJUnitXmlResultLoader());
            RegisterDefault(new SpecFlowNUnit3XmlResultLoader());
            RegisterDefault(new SpecFlowNUnit2XmlResultLoader());
            RegisterDefault(new CypressCucumberJsonResultLoader());
            RegisterDefault(new CucumberJsonResultLoader());
            RegisterDefault(new CucumberJsJUnitXmlResultLoader());
            RegisterDefault(new JestCucumberXmlResultLoader());
        }
    }
}
