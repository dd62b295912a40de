/*
 * Immutable holder of three automation strings, set once through the constructor and exposed
 * read-only.
 */
namespace BelroDor.AzureDevOps.TfsIntegration.Diff
{
    public class AutomationSettings
    {
        public string AutomatedStorage { get; }
        public string AutomatedTestName { get;  }
        public string AutomatedTestType { get; }


        /// <summary>
        /// Callers that pass only the first two values get "Gherkin" as the third.
        /// </summary>
        public AutomationSettings(string automatedStorage, string automatedTestName, string automatedTestType = "Gherkin")
        {
            AutomatedStorage = automatedStorage;
            AutomatedTestName = automatedTestName;
            AutomatedTestType = automatedTestType;
        }
    }
}
