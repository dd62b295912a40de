/*
 * Builds the set of test result loaders known to the program by registering one instance of each
 * built-in loader as a default with the shared service provider base. Sixteen loaders are
 * registered. Each one decides through its own CanProcess check whether it can handle a given
 * TestResultLoaderProviderArgs.
 */
using BelroDor.Configuration;
using BelroDor.Plugins;
using BelroDor.Synchronization;

namespace BelroDor.PublishTestResults.Loaders
{
    public class TestResultLoaderProvider : ServiceProviderBase<ITestResultLoader, TestResultLoaderProviderArgs>
    {
        public TestResultLoaderProvider()
        {
            // Each loader is a single shared instance, created once when the provider is
            // constructed.
            RegisterDefault(new TrxLoader());
            RegisterDefault(new HiptestResultLoader());
            RegisterDefault(new PythonBehaveJUnitXmlResultLoader());
            RegisterDefault(new PythonBehaveJsonResultLoader());
            RegisterDefault(new PyTestBddResultLoader());
            RegisterDefault(new CucumberJavaJUnitXmlResultLoader());
            RegisterDefault(new SpecFlowNUnit3XmlResultLoader());
            RegisterDefault(new SpecFlowNUnit2XmlResultLoader());
            RegisterDefault(new ReqnrollNUnit3XmlResultLoader());
            RegisterDefault(new ReqnrollNUnit2XmlResultLoader());
            RegisterDefault(new CypressCucumberJsonResultLoader());
            RegisterDefault(new CucumberJsonResultLoader());
            RegisterDefault(new CucumberJsJUnitXmlResultLoader());
            RegisterDefault(new JestCucumberXmlResultLoader());
            RegisterDefault(new CucumberJavaSurefireXmlResultLoader());
            RegisterDefault(new CucumberMessagesNdjsonLoader());
        }
    }
}
