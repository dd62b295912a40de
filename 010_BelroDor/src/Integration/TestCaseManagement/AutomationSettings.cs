namespace BelroDor.Integration.TestCaseManagement
{
    /// <summary>
    /// Represents details about a test case automation within a test framework.
    /// </summary>
    public class AutomationSettings
    {
        /// <summary>
        /// Gets the test case's automated test storage location, which is typically identified by a *.dll file (though can also be referred to as an “assembly”)
        /// that contains a compiled version of the code that implements the automated test.
        /// </summary>
        public string AutomatedStorage { get; }

        /// <summary>
        /// Gets the qualified name of the automated test method, which is typically displayed in the format {namespace}.{class}.{method}.
        /// </summary>
        public string AutomatedTestName { get; }

        /// <summary>
        /// Gets the tool, framework, or other mechanism used to run the automated test.
        /// </summary>
        public string AutomatedTestType { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="AutomationSettings"/> class.
        /// </summary>
        /// <param name="automatedStorage">
        /// The test case's automated test storage location, which is typically identified by a *.dll file (though can also be referred to as an “assembly”)
        /// that contains a compiled version of the code that implements the automated test.
        /// </param>
        /// <param name="automatedTestName">
        /// The qualified name of the automated test method, which is typically displayed in the format {namespace}.{class}.{method}.
        /// </param>
        /// <param name="automatedTestType">
        /// The tool, framework, or other mechanism used to run the automated test. Default: "Gherkin"
        /// </param>
        public AutomationSettings(string automatedStorage, string automatedTestName, string automatedTestType = "Gherkin")
        {
            // Stored as given; no null or length checks are made here.
            AutomatedStorage = automatedStorage;
            AutomatedTestName = automatedTestName;
            AutomatedTestType = automatedTestType;
        }
    }
}
